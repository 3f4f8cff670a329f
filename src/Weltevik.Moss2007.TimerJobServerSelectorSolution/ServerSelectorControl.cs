/*
 * Adds a server choice to the timer job edit page. JobEditControlAdapter runs as a page adapter on
 * that page: it loads ServerSelectorControl.ascx, hands it the page, makes BtnDeleteJob visible
 * and appends the new control next to LabelLastRunTime. ServerSelectorControl reads and writes the
 * page's current job through reflection. On a first GET it shows the job's present server, and on
 * later requests it rebuilds the checkbox state from the posted form. When the edit button posts
 * back, it writes the chosen server, or null when unchecked, into the job's m_Server field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.ApplicationPages;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web;
using System.Reflection;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Moss2007.TimerJobServerSelectorSolution
{
    public class JobEditControlAdapter : System.Web.UI.Adapters.PageAdapter
    {
        protected override void CreateChildControls()
        {
            ServerSelectorControl ctrl = (ServerSelectorControl)this.Page.LoadControl("/_layouts/Weltevik.Moss2007.TimerJobServerSelectorSolution/ServerSelectorControl.ascx");
            // EditPage must be set before the control builds its children, because CurrentJob
            // reads the job from it. The cast assumes the adapted page is a JobEditPage.
            ctrl.EditPage = (JobEditPage)Control;

            Control c = null;
            // Walks the whole control tree depth-first with an explicit stack. If several controls
            // carry the LabelLastRunTime id, the last one visited is used.
            Stack<Control> controls = new Stack<Control>();

            controls.Push(Control);
            while (controls.Count > 0)
            {
                Control control = controls.Pop();
                switch (control.ID)
                {
                    case "BtnDeleteJob":
                    control.Visible = true;
                    break;
                    case "LabelLastRunTime":
                        c = control;
                        break;
                }
                foreach (Control childControl in control.Controls)
                    controls.Push(childControl);
            }

            // The selector is inserted into the label's parent container, so a page without that
            // label throws instead of rendering without the selector.
            if (c == null)
                throw new Exception("C is not set");
            c.Parent.Controls.Add(ctrl);
            base.CreateChildControls();
        }
    }

    public class ServerSelectorControl : UserControl
    {
        protected System.Web.UI.WebControls.CheckBox cbServerSelected;

        protected ServerSelector selector;
        private JobEditPage _editPage;

        public JobEditPage EditPage
        {
            get { return _editPage; }
            set { _editPage = value; }
        }
        
        /// <summary>
        /// Reads the page's non-public CurrentJob property on every access, so each use gets
        /// whatever job the page holds at that moment.
        /// </summary>
        protected SPJobDefinition CurrentJob
        {
            get
            {
                System.Reflection.PropertyInfo pi = typeof(JobEditPage).GetProperty("CurrentJob", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if(pi == null)
                    throw new Exception("CurrentJob property not found");
                return (SPJobDefinition)pi.GetValue(EditPage, null);
            }
        }

        /// <summary>
        /// Changes only the job object returned by CurrentJob; no Update is called here.
        /// </summary>
        protected SPServer CurrentJobServer
        {
            set
            {
                System.Reflection.FieldInfo fi = typeof(SPJobDefinition).GetField("m_Server", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (fi == null)
                    throw new Exception("m_Server field not found");

                fi.SetValue(CurrentJob, value);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            // On a first GET without a ServerId query value, the controls are initialised from the
            // stored job, and any braces are stripped from the id text before it is handed to the
            // selector.
            if (!Page.IsPostBack && string.IsNullOrEmpty(HttpContext.Current.Request.Params["ServerId"]))
            {
                try
                {
                    if (CurrentJob.Server != null)
                    {
                        selector.CurrentId = CurrentJob.Server.Id.ToString().Trim(new char[] { '{', '}' });
                        cbServerSelected.Checked = true;
                    }
                    else
                    {
                        cbServerSelected.Checked = false;
                    }

                }
                catch
                {
                    // swallow
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.Params["ServerId"]))
                {
                    cbServerSelected.Checked = true;
                }

                // A checked HTML checkbox without a value attribute posts "on" under its unique
                // id; an unchecked one posts nothing.
                string serverSelected = HttpContext.Current.Request.Params[cbServerSelected.UniqueID];
                if (serverSelected != null && serverSelected.Equals("on", StringComparison.InvariantCultureIgnoreCase))
                {
                    cbServerSelected.Checked = true;
                }
                else if (string.IsNullOrEmpty(HttpContext.Current.Request.Params["ServerId"]))
                {
                    cbServerSelected.Checked = false;
                }

                // __EVENTTARGET holds the id of the control that raised the postback; any id
                // containing BtnEditJob counts as the save action.
                if (HttpContext.Current.Request.Params["__EVENTTARGET"] != null && HttpContext.Current.Request.Params["__EVENTTARGET"].Contains("BtnEditJob"))
                {
                    // The selector's id must parse as a Guid; new Guid throws FormatException
                    // otherwise, whether or not the box is checked.
                    Guid serverId = new Guid(selector.CurrentId);
                    SPServer server = null;
                    if (cbServerSelected.Checked)
                    {
                        foreach (SPServer s in SPFarm.Local.Servers)
                        {
                            if (s.Id.Equals(serverId))
                            {
                                server = s;
                            }
                        }
                        // An id that matches no farm server leaves the job's server unchanged.
                        if (server != null)
                        {
                            CurrentJobServer = server;
                        }
                    }
                    else
                    {
                        CurrentJobServer = null;
                    }
                }
            }
            base.CreateChildControls();
        }
    }
}
