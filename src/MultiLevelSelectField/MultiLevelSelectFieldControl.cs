using System;
using System.Security.Permissions;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace MultiLevelSelectField {
    /// <summary>
    /// This class provides the field control for rendering the MultiLevelSelectField
    /// </summary>
    public class MultiLevelSelectFieldControl : BaseFieldControl {
        #region Private Members
        /// <summary>
        /// Reference to the TreeView that contains the lookup values
        /// </summary>
        protected TreeView TreeView1;
        #endregion

        #region ValueTemplateMembers
        /// <summary>
        /// if running in SharePoint 2007, this method communicates the displaytemplate to use
        /// </summary>
        public override string DisplayTemplateName {
            get {
                // The name must match the ID of a rendering template available to the page, and
                // the default template must contain a TreeView with the ID TreeView1.
                return "WeltevikMastWss3TemplatesMultiLevelSelectControlDisplay";
            }
        }

        /// <summary>
        /// if running in SharePoint 2007, this method communicates the defaulttemplate to use
        /// </summary>
        protected override string DefaultTemplateName {
            get {
                return "WeltevikMastWss3TemplatesMultiLevelSelectControl";
            }
        }
        #endregion

        #region Helpfunctions
        /// <summary>
        /// This method recursivly walks the tree to find a node that has a value equal to the value that is passed
        /// </summary>
        /// <param name="treeview"></param>
        /// <param name="value">the value to look for in the chield nodes of the treeview</param>
        /// <returns>if found, the Node that matches the specified value, else null</returns>
        private TreeNode FindNode(TreeView treeview, string value) {
            // This is a depth-first search in which the first node with an equal Value wins. Node
            // values are item URLs.
            foreach (TreeNode node in treeview.Nodes) {
                if (node.Value == value)
                    return node;
                TreeNode chieldnode = FindNode(node, value);
                if (chieldnode != null)
                    return chieldnode;
            }
            return null;
        }

        /// <summary>
        /// This method recursivly walks the tree to find a node that has a value equal to the value that is passed
        /// </summary>
        /// <param name="node"></param>
        /// <param name="value">the value to look for in the chield nodes of the treeview</param>
        /// <returns>if found, the Node that matches the specified value, else null</returns>
        private TreeNode FindNode(TreeNode node, string value) {
            if (node.Value == value) {
                return node;
            } else {
                foreach (TreeNode chieldnode in node.ChildNodes) {
                    TreeNode cnode = FindNode(chieldnode, value);
                    if (cnode != null)
                        return cnode;
                }
                return null;
            }
        }
        #endregion


        /// <summary>
        /// This method overwrites the Value part in the BaseFieldControl and updates
        /// the Value whenever the value was changed by user interaction
        /// </summary>
        public override object Value {
            // The value is rebuilt from the checked nodes on every read, with one item per checked
            // node.
            get {
                this.EnsureChildControls();
                MultiLevelSelectFieldValue ret = new MultiLevelSelectFieldValue();
                foreach (TreeNode node in TreeView1.CheckedNodes) {
                    ret.Items.Add(new MultiLevelSelectFieldValueItem(node.Value));
                }
                return ret;
            }
            set {
                this.EnsureChildControls();
                // The value must be a MultiLevelSelectFieldValue. Matching nodes are checked,
                // other nodes keep their state, and items with no node are ignored.
                MultiLevelSelectFieldValue myVal = (MultiLevelSelectFieldValue)value;
                foreach (MultiLevelSelectFieldValueItem item in myVal.Items) {
                    TreeNode node = FindNode(TreeView1, item.Url);
                    if (node != null) {
                        node.Checked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Every item of the list is added to TreeView1, under the node of its lookup parent when
        /// it has one.
        /// </summary>
        private void ProcessList(string listurl) {
            SPFieldLookup sfl = null;

            using (SPWeb web = SPContext.Current.Site.OpenWeb(listurl)) {
                SPList list = web.GetList(listurl);
                foreach (SPField fld in list.Fields) {
                    if (fld is SPFieldLookup && fld.FromBaseType == false) {
                        if (sfl != null) throw new Exception("To have multiple lookupfields is not supported");
                        sfl = (SPFieldLookup)fld;
                    }
                }

                if (sfl != null) {
                    using (SPWeb lookupWeb = SPContext.Current.Site.OpenWeb(sfl.LookupWebId)) {
                        Guid lguid = Guid.Empty;
                        try {
                            // A LookupList that is not a GUID throws here, and the remaining
                            // Guid.Empty then selects the list by name.
                            lguid = new Guid(sfl.LookupList);
                        } catch { 
                            // this is expected behaviour, it will fail if it isn't a guid..
                        }
                        SPList llist = null;
                        try {
                            if (!lguid.Equals(Guid.Empty)) {
                                llist = lookupWeb.Lists[lguid];
                            }
                            else llist = lookupWeb.Lists[sfl.LookupList];
                        } catch (ArgumentException) {
                            // write an event log entry with the exception details
                            // because we are running elevated
                            SPSecurity.RunWithElevatedPrivileges(delegate() {
                                System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, string.Format("Unable to retrieve list '{0}'", sfl.LookupList), System.Diagnostics.EventLogEntryType.Error);
                            });
                            // The exception is rethrown after logging, so a missing lookup list
                            // still stops rendering.
                            throw;
                        }
                        // a list that looks itself up holds its own parents
                        if (llist.ID != list.ID) ProcessList(llist.DefaultViewUrl);

                        // The parent list was processed above, so parent nodes exist before their
                        // children are attached. In a list that looks itself up, a child
                        // enumerated before its parent throws the parentnode exception.
                        foreach (SPListItem item in list.Items) {
                            TreeNode newnode = new TreeNode(item.Title, item.Url);
                            SPFieldLookupValue value = new SPFieldLookupValue((string)item[sfl.Id]);
                            // an item without a parent is a top node
                            SPListItem parentitem = value.LookupId == 0 ? null : llist.GetItemById(value.LookupId);
                            TreeNode parentnode = parentitem == null ? null : FindNode(TreeView1, parentitem.Url);
                            if (parentnode == null && parentitem != null) {
                                throw new Exception(string.Format("Unable to find parentnode with value \"{0}\"", value.LookupValue));
                            }
                            // Selecting a node causes no postback, and nothing is populated on
                            // demand because the whole tree is built at once.
                            newnode.SelectAction = TreeNodeSelectAction.None;
                            newnode.PopulateOnDemand = false;
                            (parentnode == null ? TreeView1.Nodes : parentnode.ChildNodes).Add(newnode);
                        }
                    }
                } else {
                    // A list without a lookup field produces only top-level nodes.
                    foreach (SPListItem item in list.Items) {
                        TreeNode newnode = new TreeNode(item.Title, item.Url);
                        newnode.SelectAction = TreeNodeSelectAction.None;
                        newnode.PopulateOnDemand = false;
                        TreeView1.Nodes.Add(newnode);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the child controls from the template
        /// Retrieves the listvalues and fills the treeview Treeview1 with the values
        /// </summary>
        protected override void CreateChildControls() {

            // don't do anything if this control doesn't have an assigned SPField
            // (this is a bug of SPFieldMulti you shouldn't get the UI rendered unless
            // you have an assigned field)
            if (Field == null)
                return;

            // create child controls - this calls CreateChildControlsForTemplate
            base.CreateChildControls();

            TreeView1 = (TreeView)this.TemplateContainer.FindControl("TreeView1");

            if (TreeView1 == null) {
                throw new Exception("Corrupted MultiLevelSelectControl.ascx file.");
            }

            // Populate Treeview1 from lookup list
            if (!Page.IsPostBack) {
                // The cast throws if the field is not a MultiLevelSelectField.
                MultiLevelSelectField field = (MultiLevelSelectField)Field;
                TreeView1.Nodes.Clear();
                ProcessList(field.ListUrl);
            }


            // In display mode the stored value checks the nodes on the server, and values whose
            // item no longer exists are skipped.
            if (this.ControlMode == SPControlMode.Display && ItemFieldValue != null) {

                // set control value to current field value
                MultiLevelSelectFieldValue selValues = (MultiLevelSelectFieldValue)ItemFieldValue;
                foreach (MultiLevelSelectFieldValueItem item in selValues.Items) {
                    TreeNode node = FindNode(TreeView1, item.Url);
                    if (node != null) {
                        node.Checked = true;
                    } else {
                        // id exists in value but the lookuplist has no corresponding item
                        // so just continue on other values;
                    }
                }
            } else {
                // sets the fileref at the client side whenever needed
                Literal lit = new Literal();
                // Every other case, including display mode without a value, emits a call to the
                // client Update function with the tree's client ID.
                lit.Text = "<script language=javascript>Update('" + TreeView1.ClientID + "');</script>";
                this.Controls.Add(lit);
            }
        }
    }
}
