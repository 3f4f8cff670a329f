/*
 * Lets a page editor set the public writable properties of the user control hosted by
 * UserControlHostingWebPart, keeping them as strings in the web part's PropertyValuesCollection.
 * CreateChildControls reflects over the hosted control's properties and adds a checkbox, drop-down
 * list or text box per property to a collapsible section. It records each input by property name
 * in propertyControls. SyncChanges copies stored strings back into text boxes and checkboxes, and
 * ApplyChanges rebuilds the collection from the posted form values. The web part later converts
 * those strings into property values when it loads the control.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;

namespace UserControlHostingWebPartSolution
{
    public class UserControlHostingParametersEditorPart : EditorPart
    {
        /// <summary>
        /// Maps each property name to its input control. It is filled by CreateChildControls and
        /// read by SyncChanges and ApplyChanges, which both call EnsureChildControls first so it is
        /// populated.
        /// </summary>
        Dictionary<string, Control> propertyControls = new Dictionary<string, Control>();

        public UserControlHostingParametersEditorPart()
        {
            this.ID = "UserControlHostingParametersEditorPart";
        }

        /// <summary>
        /// Returns true when the types are equal. Otherwise it creates a default instance of
        /// sourceType through a parameterless constructor and tries Convert.ChangeType, and any
        /// exception gives false. For example, int yields 0, which converts to "0", so the result
        /// is true; a type with no parameterless constructor throws and gets no input.
        /// </summary>
        private bool CanChangeType(System.Type sourceType, System.Type targetType)
        {
            if (sourceType.Equals(targetType)) return true;
            else
            {
                try
                {
                    object o = Activator.CreateInstance(sourceType);
                    Convert.ChangeType(o, targetType);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        protected override void CreateChildControls()
        {
            // Reading hostedcontrol runs the web part's EnsureChildControls, which loads the
            // control and applies stored values. When nothing was loaded (empty URL or load
            // failure), no section is built.
            UserControlHostingWebPart theWebpart = (UserControlHostingWebPart)this.WebPartToEdit;
            if (theWebpart.hostedcontrol != null)
            {
                Table tabUserControlProperties;
                Control superDiv = EditorPartHelper.createConfigureSectionControls(this, "Expand Category: UserControl Properties", "Collapse Category: UserControl Properties", "UserControl Properties", "UserControlProperties", "", out tabUserControlProperties);
                this.Controls.Add(superDiv);

                Table tb = new Table();
                this.Controls.Add(tb);

                // Get all the properties defined on the user control
                Type t = theWebpart.hostedcontrol.GetType();
                // GetProperties without flags returns public properties only; a property gets an
                // input only if it is writable and passes CanChangeType.
                PropertyInfo[] pia = t.GetProperties();
                foreach (PropertyInfo pi in pia)
                {
                    if (CanChangeType(pi.PropertyType, typeof(string)) && pi.CanWrite)
                    {
                        // The ID is "ctrl" plus the property name, so property Title yields
                        // ctrlTitle.
                        string ctrlid = "ctrl" + pi.Name;

                        if (pi.PropertyType == typeof(bool))
                        {
                            CheckBox icbox = new CheckBox();
                            icbox.ID = ctrlid;
                            icbox.CssClass = "UserInput";
                            // The checkbox starts with the control's current value, and a stored
                            // value replaces it when present. A stored value that bool.Parse
                            // rejects is swallowed, so the current value stays.
                            icbox.Checked = (bool)pi.GetValue(theWebpart.hostedcontrol, null);

                            EditorPartHelper.addToolPaneControl(tabUserControlProperties, pi.Name + " (" + pi.PropertyType.Name + ")", icbox, false);
                            propertyControls.Add(pi.Name, icbox);

                            try
                            {
                                if (theWebpart.PropertyValuesCollection.ContainsKey(pi.Name))
                                {
                                    icbox.Checked = bool.Parse(theWebpart.PropertyValuesCollection[pi.Name]);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else if (pi.PropertyType.IsEnum)
                        {
                            DropDownList idd = new DropDownList();
                            idd.ID = ctrlid;
                            idd.CssClass = "UserInput";

                            // Items use the enum names as both text and value, which matches
                            // Enum.Parse in the web part. A stored value that is not one of the
                            // names leaves the selection unchanged.
                            foreach (string s in Enum.GetNames(pi.PropertyType))
                            {
                                idd.Items.Add(s);
                            }

                            EditorPartHelper.addToolPaneControl(tabUserControlProperties, pi.Name + " (" + pi.PropertyType.Name + ")", idd, false);
                            propertyControls.Add(pi.Name, idd);

                            try
                            {
                                if (theWebpart.PropertyValuesCollection.ContainsKey(pi.Name))
                                {
                                    ListItem li = idd.Items.FindByValue(theWebpart.PropertyValuesCollection[pi.Name]);
                                    if (li != null)
                                    {
                                        idd.SelectedIndex = idd.Items.IndexOf(li);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // Text starts empty rather than showing the control's current value,
                            // so the box shows only a stored value.
                            TextBox itb = new TextBox();
                            itb.ID = ctrlid;
                            itb.CssClass = "UserInput";

                            itb.Text = null;
                            EditorPartHelper.addToolPaneControl(tabUserControlProperties, pi.Name + " (" + pi.PropertyType.Name + ")", itb, false);
                            propertyControls.Add(pi.Name, itb);

                            try
                            {
                                if (theWebpart.PropertyValuesCollection.ContainsKey(pi.Name))
                                {
                                    itb.Text = theWebpart.PropertyValuesCollection[pi.Name];
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            base.CreateChildControls();
        }

        public override void SyncChanges()
        {
            // Stored values overwrite the inputs. A key with no input makes the dictionary indexer
            // throw, and an unparsable boolean fails; both are skipped by the catch. Drop-down
            // lists are not touched here, so their selection comes only from CreateChildControls.
            EnsureChildControls();

            UserControlHostingWebPart theWebpart = (UserControlHostingWebPart)this.WebPartToEdit;

            foreach (KeyValuePair<string, string> kvp in theWebpart.PropertyValuesCollection)
            {
                try
                {
                    Control ctrl = propertyControls[kvp.Key];
                    if (ctrl.GetType() == typeof(TextBox))
                    {
                        ((TextBox)ctrl).Text = kvp.Value;
                    }
                    else if (ctrl.GetType() == typeof(CheckBox))
                    {
                        ((CheckBox)ctrl).Checked = bool.Parse(kvp.Value);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();

            UserControlHostingWebPart theWebpart = (UserControlHostingWebPart)this.WebPartToEdit;

            // The collection is cleared first, so afterwards it holds only properties that have
            // inputs. Stored values for properties the control no longer exposes are dropped.
            theWebpart.PropertyValuesCollection.Clear();

            foreach (KeyValuePair<string, Control> kvp in propertyControls)
            {
                try
                {
                    // The raw form post is read by UniqueID instead of control properties. An
                    // unchecked checkbox posts nothing, so formvalue is null, bool.Parse throws,
                    // and the value becomes False.
                    string formvalue = System.Web.HttpContext.Current.Request.Form[kvp.Value.UniqueID];

                    if (kvp.Value.GetType().Equals(typeof(TextBox)))
                    {
                        // If the field was not posted, formvalue is null, and the dictionary
                        // accepts a null value.
                        theWebpart.PropertyValuesCollection.Add(kvp.Key, formvalue);
                    }
                    else if (kvp.Value.GetType().Equals(typeof(CheckBox)))
                    {
                        bool chkvalue = false;
                        try
                        {
                            // bool.Parse accepts only "True" or "False" in any case; a posted "on"
                            // is treated as checked by the fallback below.
                            chkvalue = bool.Parse(formvalue);
                        }
                        catch
                        {
                            if (string.Equals(formvalue, "on", StringComparison.InvariantCultureIgnoreCase))
                            {
                                chkvalue = true;
                            }
                        }
                        theWebpart.PropertyValuesCollection.Add(kvp.Key, chkvalue.ToString());
                    }
                    else if (kvp.Value.GetType().Equals(typeof(DropDownList)))
                    {
                        theWebpart.PropertyValuesCollection.Add(kvp.Key, formvalue);
                    }
                }
                catch
                {
                }
            }

            // Returns true even when individual entries were skipped by the catch.
            return true;
        }
    }
}
