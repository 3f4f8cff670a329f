/*
 * Adapter for SharePoint's DateTimeControl that changes two specific locale IDs to 1043 just
 * before the control builds its child controls, so the date picker uses that locale's format. Any
 * other control or locale is passed through unchanged. The timer job writes this type's name into
 * a .browser file, which attaches the adapter to the control.
 */
using System.Diagnostics;
using System.Web.UI.HtmlControls;
using System.Web.UI.Adapters;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Wss3.DateFormatModifySolution
{
    // Control adapter to modify the date format.
    public class DateTimeControlAdapter : ControlAdapter
    {
        /// <summary>
        /// Get the typed control
        /// </summary>
        public DateTimeControl TypedControl
        {
            // This is null when the adapted control is not a DateTimeControl, because the "as"
            // cast returns null on a type mismatch.
            get { return Control as DateTimeControl; }
        }
        /// <summary>
        /// Create child controls!!
        /// </summary>
        protected override void CreateChildControls()
        {
            Trace.WriteLine(string.Format("{0}: CreateChildControls()", GetType().FullName));
            if (TypedControl == null)
            {
                // For a control of any other type, only the default child creation runs.
                base.CreateChildControls();
            }
            else
            {
                Trace.WriteLine(
                    string.Format("{0}: Current Culture \"{1}\"",
                    GetType().FullName,
                    TypedControl.LocaleId));
                // The locale must be changed before the base call, because the child controls are
                // built from the value LocaleId holds at that moment.
                if (TypedControl.LocaleId == 2067 || TypedControl.LocaleId == 2060)
                {
                    TypedControl.LocaleId = 1043;
                    Trace.WriteLine(
                        string.Format("{0}: Current Culture modified to \"{1}\"",
                        GetType().FullName,
                        TypedControl.LocaleId));
                }
                base.CreateChildControls();
            }
        }
    }
}
