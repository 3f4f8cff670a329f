using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace MultiLevelSelectField {
    /// <summary>
    /// This class provides the custom field implementation for the MultiLevelSelectField
    /// </summary>
    public class MultiLevelSelectField : SPFieldText {
        /// <summary>
        /// This caches ListUrl once it is read from the schema. A null is not cached, so an absent
        /// property is read again on each access.
        /// </summary>
        private string _listurl = null;
        private bool _preventUpdate = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="fieldName"></param>
        public MultiLevelSelectField(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="typeName"></param>
        /// <param name="displayName"></param>
        public MultiLevelSelectField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }

        /// <summary>
        /// The ListUrl setter only stages its value in a named slot of the current thread. OnAdded
        /// or OnUpdated, running on the same thread, later writes it into the schema.
        /// </summary>
        private void SetNamedThreadData(string propertyName, object value) {
            System.Threading.Thread.SetData(System.Threading.Thread.GetNamedDataSlot(propertyName), value);
        }

        private void ClearNamedThreadData(string propertyName) {
            System.Threading.Thread.FreeNamedDataSlot(propertyName);
        }

        private object GetNamedThreadData(string propertyName) {
            return System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot(propertyName));
        }

        /// <summary>
        /// This is a method to overwrite the standard FieldRenderingControl for this field
        /// </summary>
        public override BaseFieldControl FieldRenderingControl {
            get {
                BaseFieldControl fld = new MultiLevelSelectFieldControl();
                fld.FieldName = this.InternalName;
                return fld;
            }
        }

        /// <summary>
        /// This is the value of the ListUrl property in the field schema (the server relative url of the list, where the lookup field is defined and to get the selectable values from)
        /// </summary>
        public string ListUrl {
            get {
                if (_listurl == null) {
                    // The cast throws if the stored custom property is not an SPFieldUrlValue.
                    SPFieldUrlValue propertyValue = (SPFieldUrlValue)base.GetCustomProperty("ListUrl");
                    _listurl = propertyValue != null ? propertyValue.Url : null;
                }
                return _listurl;
            }
            set {
                SPFieldUrlValue propertyValue = null;
                // A null or empty value stages null, and OnAdded and OnUpdated then leave the
                // stored property as it is.
                if (!string.IsNullOrEmpty(value))
                    propertyValue = new SPFieldUrlValue(value);
                _listurl = value;
                SetNamedThreadData("ListUrl", propertyValue);
            }
        }

        /// <summary>
        /// This method overwrites the standard OnAdded method and stores the 
        /// ListUrl parameter in the field schema
        /// </summary>
        /// <param name="op"></param>
        public override void OnAdded(SPAddFieldOptions op) {
            // Update() raises OnUpdated, and this flag keeps that nested call from writing and
            // updating a second time.
            _preventUpdate = true;
            SPFieldUrlValue updateListValue = (SPFieldUrlValue)GetNamedThreadData("ListUrl");
            if (updateListValue != null) base.SetCustomProperty("ListUrl", updateListValue);
            this.Update();
            _preventUpdate = false;
            // The slot is freed so a later field on this thread does not pick up the staged value.
            ClearNamedThreadData("ListUrl");
        }

        /// <summary>
        /// This method overwrites the standard OnUpdated method and stores the ListUrl parameter in the field schema
        /// </summary>
        public override void OnUpdated() {
            // This skips the nested call raised by the Update() below or by OnAdded.
            if (!_preventUpdate) {
                _preventUpdate = true;
                SPFieldUrlValue updateListValue = (SPFieldUrlValue)GetNamedThreadData("ListUrl");
                if (updateListValue != null) base.SetCustomProperty("ListUrl", updateListValue);
                this.Update();
                _preventUpdate = false;
                ClearNamedThreadData("ListUrl");
            }
        }

        /// <summary>
        /// This method returns the field value as instance of MultiLevelSelectFieldValue
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override object GetFieldValue(string value) {
            return new MultiLevelSelectFieldValue(value);
        }


        /// <summary>
        /// Find specific value in the lookup
        /// </summary>
        /// <param name="value">Value to lookup</param>
        /// <returns>returns the list item of the value</returns>
        public SPListItem FindValue(string value) {
            // This needs SPContext.Current; elevated code should use the overload that takes a
            // site.
            return FindValue(SPContext.Current.Site, value);
        }

        /// <summary>
        /// Find specific value in the lookup
        /// </summary>
        /// <param name="value">Value to lookup</param>
        /// <param name="site">In elevated code you need an instance of site which is running elevated</param>
        /// <returns>returns the list item of the value</returns>
        public SPListItem FindValue(SPSite site, string value) {
            // The search goes by Title, starting at the ListUrl list and moving upward. When a
            // list has no match, its single non-base lookup field leads to the parent list, which
            // is searched next. The walk stops at a match, at a list without such a field, or at a
            // list that looks itself up, and returns null when nothing matches.
            string listUrl = ListUrl;
            SPListItem item = null;
            while (listUrl != null && item == null) {
                item = null;
                using (SPWeb web = site.OpenWeb(listUrl)) {
                    SPList list = web.GetList(listUrl);
                    SPQuery query = new SPQuery();
                    // The value is escaped so characters like < or & cannot break the CAML XML.
                    query.Query = string.Format("<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(value));
                    SPListItemCollection col = list.GetItems(query);
                    if (col != null && col.Count > 0) {
                        // Duplicate titles throw rather than silently picking one item.
                        if (col.Count > 1) throw new Exception("The Title field should be unique");
                        item = col[0];
                    } else {
                        listUrl = null;
                        SPFieldLookup field = null;
                        foreach (SPField f in list.Fields) {
                            if (f is SPFieldLookup && f.FromBaseType == false) {
                                if (field != null) throw new Exception("This list has multiple lookupfields which is not supported!");
                                field = (SPFieldLookup)f;
                            }
                        }
                        if (field != null) {
                            using (SPWeb lookupWeb = site.OpenWeb(field.LookupWebId)) {
                                SPList lookupList = null;
                                // LookupList holds either a braced GUID string or a list name, so
                                // both forms are accepted.
                                if (field.LookupList.IndexOf('{') != -1 && field.LookupList.IndexOf('}') != -1) {
                                    lookupList = lookupWeb.Lists[new Guid(field.LookupList)];
                                } else {
                                    lookupList = lookupWeb.Lists[field.LookupList];
                                }
                                // a list that looks itself up has been searched already
                                if (lookupList.ID != list.ID) listUrl = lookupList.DefaultViewUrl;
                            }
                        }
                    }
                }
            }
            return item;
        }


        /// <summary>
        /// Walks down the lookup hierarchy and returns a list of pathstrings of all leafs on the path to the values, that reference this value down in the hierarchy
        /// </summary>
        /// <param name="item">The listitem for wich the paths have to be found</param>
        /// <param name="seperator">The seperator used in building the pathstrings</param>
        /// <returns>A readonly collection of pathstrings</returns>
        public string[] GetPathsDown(SPListItem item, string seperator) {
            // Any exception, including the multiple lookup field check, is logged and then turns
            // into a null return.
            try {
                List<SPFieldLookup> levels = new List<SPFieldLookup>();
                SPList list = null;
                using (SPWeb myWeb = item.ParentList.ParentWeb.Site.OpenWeb(ListUrl)) {
                    list = myWeb.GetList(ListUrl);
                    // This walks from the ListUrl list up to the item's own list. Insert(0) leaves
                    // levels ordered from the list just below the item's list down to the ListUrl
                    // list.
                    while (list != null && list.ID != item.ParentList.ID) {
                        SPFieldLookup lfld = null;
                        foreach (SPField fld in list.Fields) {
                            if (fld is SPFieldLookup && fld.FromBaseType == false) {
                                if (lfld != null) throw new Exception("This list has multiple lookupfields which is not supported!");
                                lfld = (SPFieldLookup)fld;
                            }
                        }

                        if (lfld != null) {
                            using (SPWeb lookupWeb = item.ParentList.ParentWeb.Site.OpenWeb(lfld.LookupWebId)) {
                                if (lfld.LookupList.Contains("{"))
                                    list = lookupWeb.Lists[new Guid(lfld.LookupList)];
                                else
                                    list = lookupWeb.Lists[lfld.LookupList];
                            }
                            levels.Insert(0, lfld);
                        } else list = null;
                    }

                    // The path is built upward by prefixing each parent title. For item "C" with
                    // parent "B" and grandparent "A", using "/" as the separator, the result is
                    // "A/B/C".
                    string curpath = item.Title;
                    SPListItem litem = item;
                    list = litem.ParentList;
                    while (list != null) {
                        SPFieldLookup lfld = null;
                        foreach (SPField fld in litem.ParentList.Fields) {
                            if (fld is SPFieldLookup && fld.FromBaseType == false) {
                                if (lfld != null) throw new Exception("This list has multiple lookupfields which is not supported!");
                                lfld = (SPFieldLookup)fld;
                            }
                        }
                        if (lfld != null) {
                            using (SPWeb lookupWeb = litem.ParentList.ParentWeb.Site.OpenWeb(lfld.LookupWebId)) {
                                if (lfld.LookupList.Contains("{"))
                                    list = lookupWeb.Lists[new Guid(lfld.LookupList)];
                                else
                                    list = lookupWeb.Lists[lfld.LookupList];
                            }

                            SPFieldLookupValue fldval = new SPFieldLookupValue((string)litem[lfld.Id]);
                            // A lookup id of 0 means there is no parent, so the top of the chain
                            // has been reached.
                            if (fldval.LookupId == 0) break;
                            litem = list.GetItemById(fldval.LookupId);
                            curpath = litem.Title + seperator + curpath;
                        } else
                            list = null;
                    }

                    List<string> paths = new List<string>();
                    if (levels.Count > 0) {
                        Follow(paths, levels, curpath, item, seperator);
                    }
                    // The item's own path is always added last, after the paths to every leaf
                    // below it.
                    paths.Add(curpath);
                    return paths.ToArray();
                }
            } catch (Exception ex) {
                // write an event log entry with the exception details
                // because we are running elevated
                SPSecurity.RunWithElevatedPrivileges(delegate() {
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                });
            }
            return null;
        }

        /// <summary>
        /// This works depth-first. For each item in the next level down whose lookup points at this
        /// item's ID, it recurses with the remaining levels. A path is added only once all levels
        /// are used up, so a branch that ends early adds nothing.
        /// </summary>
        private void Follow(List<string> paths, List<SPFieldLookup> levels, string curpath, SPListItem item, string Seperator) {
            if (levels.Count > 0) {
                SPFieldLookup fld = levels[0];
                SPQuery query = new SPQuery();

                // LookupId="TRUE" makes the query compare the lookup's item ID instead of its
                // display value.
                query.Query = string.Format("<Where><Eq><FieldRef Name=\"{0}\" LookupId=\"TRUE\"/><Value Type=\"{1}\">{2}</Value></Eq></Where>",
                    fld.InternalName,
                    item.Fields[item.Fields.GetFieldByInternalName(fld.LookupField).Title].TypeAsString,
                    item.ID);
                SPListItemCollection col = fld.ParentList.GetItems(query);
                if (col != null) {
                    List<SPFieldLookup> newLevels = new List<SPFieldLookup>();
                    for (int i = 1; i < levels.Count; i++) newLevels.Add(levels[i]);
                    foreach (SPListItem i in col) {
                        Follow(paths, newLevels, curpath + Seperator + i.Title, i, Seperator);
                    }
                }
            } else {
                paths.Add(curpath);
            }
        }

        /// <summary>
        /// Walks up the lookup hierarchy and returns a list of pathstrings to the values up in the hierarchy where the value references itself.
        /// </summary>
        /// <param name="item">The listitem for wich the paths have to be found</param>
        /// <param name="seperator">The seperator used in building the pathstrings</param>
        /// <returns>A readonly collection of pathstrings</returns>
        public string[] GetPathsUp(SPListItem item, string seperator) {
            try {
                // Titles are pushed from the item up to its root, so popping yields the root
                // first. With A above B above C, the results are "A", "A/B" and "A/B/C".
                Stack<string> stack = new Stack<string>();
                while (item != null) {
                    stack.Push(item.Title);
                    SPFieldLookup fld = null;
                    foreach (SPField f in item.ParentList.Fields) {
                        if (f is SPFieldLookup && f.FromBaseType == false) {
                            if (fld != null) throw new Exception("This list has multiple lookupfields which is not supported!");
                            fld = (SPFieldLookup)f;
                        }
                    }
                    if (fld != null) {
                        SPFieldLookupValue value = new SPFieldLookupValue((string)item[fld.Id]);
                        using (SPWeb lookupWeb = item.ParentList.ParentWeb.Site.OpenWeb(fld.LookupWebId)) {
                            SPList lookupList = null;
                            if (fld.LookupList.Contains("{"))
                                lookupList = lookupWeb.Lists[new Guid(fld.LookupList)];
                            else
                                lookupList = lookupWeb.Lists[fld.LookupList];
                            // The walk stops at an item with an empty lookup (id 0), or at a list
                            // without a lookup field.
                            item = value.LookupId == 0 ? null : lookupList.GetItemById(value.LookupId);
                        }
                    } else item = null;
                }

                List<string> paths = new List<string>();
                string curpath = "";
                while (stack.Count > 0) {
                    if (curpath.Length > 0) curpath += seperator;
                    curpath += stack.Pop();
                    paths.Add(curpath);
                }
                return paths.ToArray();
            } catch (Exception ex) {
                // write an event log entry with the exception details
                // because we are running elevated
                SPSecurity.RunWithElevatedPrivileges(delegate() {
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                });
            }
            // This is reached only after an exception has been logged.
            return null;
        }
    }
}
