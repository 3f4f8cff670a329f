// Stand-in for SharePoint's SPPersistedObject: a named object of the in-memory farm; objects made under a web
// application (children) and their [Persisted] fields are kept in the content file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    public class SPPersistedObject
    {
        private Hashtable properties = new Hashtable();
        internal readonly List<SPPersistedObject> Children = new List<SPPersistedObject>();

        protected SPPersistedObject() { }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            Name = name;
            Parent = parent;
            Id = Guid.NewGuid();
        }

        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id)
        {
            Name = name;
            Parent = parent;
            Id = id;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public SPPersistedObject Parent { get; internal set; }
        public Hashtable Properties { get { return properties; } }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        /// <summary>
        /// The base Update does nothing in this stub, unlike SharePoint's, which writes the object
        /// to the configuration database.
        /// </summary>
        public virtual void Update() { }

        private IEnumerable<FieldInfo> PersistedFields()
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsDefined(typeof(PersistedAttribute), false))
                        yield return field;
        }

        internal void SavePersistedFields(XElement element)
        {
            foreach (FieldInfo field in PersistedFields())
            {
                object value = field.GetValue(this);
                if (value != null)
                    element.Add(new XElement("Field", new XAttribute("Name", field.Name),
                        value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
        }

        internal void LoadPersistedFields(XElement element)
        {
            foreach (FieldInfo field in PersistedFields())
                foreach (XElement value in element.Elements("Field"))
                    if ((string)value.Attribute("Name") == field.Name)
                        field.SetValue(this, field.FieldType == typeof(DateTime) ? DateTime.Parse(value.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                            : field.FieldType == typeof(Guid) ? (object)new Guid(value.Value) : Convert.ChangeType(value.Value, field.FieldType, CultureInfo.InvariantCulture));
        }

        internal static SPPersistedObject LoadChild(XElement element, SPPersistedObject parent)
        {
            SPPersistedObject child = (SPPersistedObject)Activator.CreateInstance(Type.GetType((string)element.Attribute("Type"), true), true);
            child.Id = new Guid((string)element.Attribute("Id"));
            child.Name = (string)element.Attribute("Name");
            child.Parent = parent;
            child.LoadPersistedFields(element);
            return child;
        }

        internal XElement SaveChild()
        {
            XElement element = new XElement("PersistedObject", new XAttribute("Type", GetType().AssemblyQualifiedName), new XAttribute("Id", Id), new XAttribute("Name", Name ?? ""));
            SavePersistedFields(element);
            return element;
        }
    }

    /// <summary>The objects of a type that live under a parent object.</summary>
    public class SPPersistedChildCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        private readonly SPPersistedObject parent;

        public SPPersistedChildCollection(SPPersistedObject parent) { this.parent = parent; }

        public SPPersistedObject Parent { get { return parent; } }

        public void Add(T child)
        {
            child.Parent = parent;
            if (!parent.Children.Contains(child))
                parent.Children.Add(child);
        }

        public U GetValue<U>(Guid id) where U : SPPersistedObject
        {
            return (U)parent.Children.Find(delegate(SPPersistedObject child) { return child.Id == id && child is U; });
        }

        public void Remove(Guid id)
        {
            parent.Children.RemoveAll(delegate(SPPersistedObject child) { return child.Id == id && child is T; });
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (SPPersistedObject child in parent.Children.ToArray())
                if (child is T)
                    yield return (T)child;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
