/*
 * Holds a graph of URLs in memory: a Resource table with each URL's SharePoint id, content type
 * and error flag, and a Dependency table with one row per link from a Source resource to a Link
 * resource. The constructor adds both tables first, then two relations from Resource.Id to the
 * Source and Link columns. These relations also add foreign keys, so a resource row must exist
 * before any dependency that names it. Rows are made with NewResourceRow or NewDependencyRow,
 * filled through the typed properties, then added. The row accessors walk the two relations by
 * name, in either direction.
 */
using System;
using System.Data;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    /// <summary>
    /// The dependency map: resources (URLs) and the links between them (Dependency: Source resource to Link resource).
    /// </summary>
    [Serializable]
    [System.ComponentModel.DesignerCategory("code")]
    public class DependencyMap : DataSet
    {
        private readonly ResourceDataTable tableResource;
        private readonly DependencyDataTable tableDependency;

        public DependencyMap()
        {
            DataSetName = "DependencyMap";
            tableResource = new ResourceDataTable();
            tableDependency = new DependencyDataTable();
            // Both tables must belong to this DataSet before the relations below are added, or
            // Relations.Add throws.
            Tables.Add(tableResource);
            Tables.Add(tableDependency);
            // The foreign key this adds keeps ADO.NET's default Cascade delete rule, so removing a
            // resource also removes the dependencies whose Source it is. While constraints are
            // enforced, a dependency whose Source matches no resource Id throws
            // InvalidConstraintException.
            Relations.Add(new DataRelation("FK_Resource_Source_Dependency", tableResource.IdColumn, tableDependency.SourceColumn));
            // The row classes look both relation names up as strings, so renaming one here breaks
            // those accessors.
            Relations.Add(new DataRelation("Resource_Link_Dependency", tableResource.IdColumn, tableDependency.LinkColumn));
        }

        public ResourceDataTable Resource { get { return tableResource; } }
        public DependencyDataTable Dependency { get { return tableDependency; } }

        public class ResourceDataTable : DataTable
        {
            public ResourceDataTable() : base("Resource")
            {
                // With the default seed 0 and step 1, new rows get Ids 0, 1, 2 and so on, so Id
                // need not be set by hand.
                IdColumn = Columns.Add("Id", typeof(int));
                IdColumn.AutoIncrement = true;
                IdColumn.AllowDBNull = false;
                Columns.Add("Url", typeof(string));
                Columns.Add("SPID", typeof(Guid));
                Columns.Add("Error", typeof(bool));
                Columns.Add("ContentType", typeof(string));
                // The key makes Id unique and lets Rows.Find look a resource up by it.
                PrimaryKey = new[] { IdColumn };
            }

            internal DataColumn IdColumn { get; private set; }

            public ResourceRow NewResourceRow() { return (ResourceRow)NewRow(); }
            public void AddResourceRow(ResourceRow row) { Rows.Add(row); }

            /// <summary>
            /// GetRowType sets the element type of the row arrays a table hands out. That is what
            /// lets GetChildRows results be cast to DependencyRow[], and NewRowFromBuilder makes
            /// NewRow return this class.
            /// </summary>
            protected override Type GetRowType() { return typeof(ResourceRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ResourceRow(builder); }
        }

        public class ResourceRow : DataRow
        {
            internal ResourceRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// These casts throw InvalidCastException when a column holds DBNull, as every column
            /// but Id does on a new row. Use IsErrorNull before reading Error.
            /// </summary>
            public int Id { get { return (int)this["Id"]; } set { this["Id"] = value; } }
            public string Url { get { return (string)this["Url"]; } set { this["Url"] = value; } }
            public Guid SPID { get { return (Guid)this["SPID"]; } set { this["SPID"] = value; } }
            public bool Error { get { return (bool)this["Error"]; } set { this["Error"] = value; } }
            /// <summary>
            /// The as cast turns DBNull into null, so an unset content type reads as null instead
            /// of throwing.
            /// </summary>
            public string ContentType { get { return this["ContentType"] as string; } set { this["ContentType"] = value; } }

            public bool IsErrorNull() { return IsNull("Error"); }

            /// <summary>The links to this resource.</summary>
            public DependencyRow[] GetDependencyRowsByResource_Link_Dependency()
            {
                // This yields the dependencies whose Link equals this row's Id, or an empty array
                // when there are none.
                return (DependencyRow[])GetChildRows(Table.ChildRelations["Resource_Link_Dependency"]);
            }

            /// <summary>The links from this resource.</summary>
            public DependencyRow[] GetDependencyRowsByFK_Resource_Source_Dependency()
            {
                return (DependencyRow[])GetChildRows(Table.ChildRelations["FK_Resource_Source_Dependency"]);
            }
        }

        public class DependencyDataTable : DataTable
        {
            public DependencyDataTable() : base("Dependency")
            {
                SourceColumn = Columns.Add("Source", typeof(int));
                LinkColumn = Columns.Add("Link", typeof(int));
                Columns.Add("Type", typeof(string));
                Columns.Add("Text", typeof(string));
                // Only one row is allowed per ordered Source-Link pair: adding the same pair again
                // throws ConstraintException, while the reverse pair is a separate row.
                // FindBySourceLink goes through this key, so its values go in Source, Link order.
                PrimaryKey = new[] { SourceColumn, LinkColumn };
            }

            internal DataColumn SourceColumn { get; private set; }
            internal DataColumn LinkColumn { get; private set; }

            /// <summary>
            /// Returns null when the pair is not in the table.
            /// </summary>
            public DependencyRow FindBySourceLink(int source, int link) { return (DependencyRow)Rows.Find(new object[] { source, link }); }
            public DependencyRow NewDependencyRow() { return (DependencyRow)NewRow(); }
            public void AddDependencyRow(DependencyRow row) { Rows.Add(row); }

            protected override Type GetRowType() { return typeof(DependencyRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new DependencyRow(builder); }
        }

        public class DependencyRow : DataRow
        {
            internal DependencyRow(DataRowBuilder builder) : base(builder) { }

            public int Source { get { return (int)this["Source"]; } set { this["Source"] = value; } }
            public int Link { get { return (int)this["Link"]; } set { this["Link"] = value; } }
            /// <summary>
            /// Unset Type and Text read as null instead of throwing.
            /// </summary>
            public string Type { get { return this["Type"] as string; } set { this["Type"] = value; } }
            public string Text { get { return this["Text"] as string; } set { this["Text"] = value; } }

            public bool IsTypeNull() { return IsNull("Type"); }

            public ResourceRow ResourceRowByFK_Resource_Source_Dependency
            {
                // This is the resource the link starts from, found through Source. With
                // constraints enforced, an added row has one.
                get { return (ResourceRow)GetParentRow(Table.ParentRelations["FK_Resource_Source_Dependency"]); }
            }

            public ResourceRow ResourceRowByResource_Link_Dependency
            {
                get { return (ResourceRow)GetParentRow(Table.ParentRelations["Resource_Link_Dependency"]); }
            }
        }
    }
}
