/*
 * Display-only field control that renders lookup values through a stylesheet stored in the site
 * collection. OnLoad pins the control to display mode. At render, when link, field, value and
 * context are present, GetOutput runs elevated and reads the stylesheet. It resolves the lookup
 * list by id or title, loads the referenced items, and hands the input parameters to
 * XSLTHelper.Transform, keeping the result in displayoutput for RenderFieldForDisplay to write. It
 * accepts the field value either as a lookup collection or in its text form.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Xml.Xsl;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Principal;

namespace XSLTLookupField
{
	[DefaultProperty("FieldName"), 
		ToolboxData("<{0}:XSLTLookupFieldRenderingControl runat=server></{0}:XSLTLookupFieldRenderingControl>"), 
		Bindable(false), 
		NonVisualControl, 
		ParseChildren(true, ChildrenAsProperties = true), 
		PersistChildren(false)]

	public class XSLTLookupFieldRenderingControl : BaseFieldControl
	{
		private string xslt_link;
		/// <summary>
		/// Markup from the last GetOutput call of the current render; null means nothing is
		/// written.
		/// </summary>
		private string displayoutput = null;
		/// <summary>
		/// Filled from inner markup; its Input and InputOutput entries become XSLT parameters.
		/// </summary>
		private ParameterCollection _Parameters = new ParameterCollection();

		protected override void OnLoad(EventArgs e)
		{
			// Set before base.OnLoad runs, so the base logic already works in display mode
			// whatever mode the form is in.
			this.ControlMode = Microsoft.SharePoint.WebControls.SPControlMode.Display;
			base.OnLoad(e);
		}

		[Category("Advanced"), 
			DefaultValue(""), 
			Localizable(false), 
			Bindable(true)]
		public String XSLTLink
		{

			get { return xslt_link; }
			set { xslt_link = value; }
		}

		[PersistenceMode(PersistenceMode.InnerProperty)]
		[DefaultValue(null)]
		public System.Web.UI.WebControls.ParameterCollection Parameters
		{

			get
			{
				return _Parameters;
			}
		}

		#region Private Methods
		private void GetOutput()
		{
			SPSite elevatedSite = null;
			SPSite site = null;
			SPWeb web = null;

			try
			{
				// Opened inside the elevated delegate, so this site carries the elevated identity
				// rather than the current user's.
				elevatedSite = new SPSite(SPContext.Current.Site.ID);

				//Retrieve XSLT from XSLT Link
				String XSLT = null;
				// Example: root folder URL /sites/a and link Style Library/lookup.xsl give
				// /sites/a/Style Library/lookup.xsl.
				String xsltPath = SPUrlUtility.CombineUrl(elevatedSite.RootWeb.RootFolder.ServerRelativeUrl, 
															this.XSLTLink);
				SPFolder xsltFolder = elevatedSite.RootWeb.GetFolder(xsltPath);
				XSLT = xsltFolder.ParentWeb.GetFileAsString(xsltPath);
				
				//Retrieve item(s)
				List<SPListItem> listitems = new List<SPListItem>();
				SPFieldLookup field = (SPFieldLookup)this.Field;
				using (SPWeb LookupWeb = elevatedSite.OpenWeb(field.LookupWebId))
				{
					SPList Lookuplist = null;

					Guid parsedListId = Guid.Empty;
					try
					{
						// A LookupList that is not a Guid string throws here and falls back to a
						// lookup by list title below.
						parsedListId = new Guid(field.LookupList);
					}
					catch
					{
						parsedListId = Guid.Empty;
					}

					if (parsedListId != Guid.Empty)
					{
						Lookuplist = LookupWeb.Lists[parsedListId];
					}
					else
					{
						Lookuplist = LookupWeb.Lists[field.LookupList];
					}

					SPFieldLookupValueCollection lookupValues = null;

					// A value that is already a parsed collection is used as is; otherwise it is
					// parsed from text such as "3;#Red;#7;#Blue", giving ids 3 and 7.
					if (this.ItemFieldValue is SPFieldLookupValueCollection)
					{
						lookupValues = (SPFieldLookupValueCollection)this.ItemFieldValue;
					}
					else
					{
						lookupValues = new SPFieldLookupValueCollection((string)this.ItemFieldValue);
					}

					foreach (SPFieldLookupValue lookupValue in lookupValues)
					{
						// GetItemById runs once per entry, so a repeated id puts the same item
						// into the XML twice.
						listitems.Add(Lookuplist.GetItemById(lookupValue.LookupId));
					}
				}

				//Apply the XSL transformation

				if (!String.IsNullOrEmpty(XSLT))
				{
					StringWriter output = new StringWriter();
					XsltArgumentList args = new XsltArgumentList();
					// Values are evaluated against the current request and keyed by parameter
					// name; output-only and return parameters are not passed.
					IOrderedDictionary values = Parameters.GetValues(HttpContext.Current, this);
					foreach (Parameter parameter in Parameters)
					{
						if ((parameter.Direction == ParameterDirection.InputOutput) || (parameter.Direction == ParameterDirection.Input))
						{
							args.AddParam(parameter.Name, string.Empty, values[parameter.Name]);
						}
					}
					XSLTHelper.Transform(XSLT, listitems, args, output);
					displayoutput = output.ToString();
				}
			}
			catch (Exception ex)
			{
				// The exception text replaces the field output, so errors show up in the rendered
				// page.
				displayoutput = ex.ToString();
				
			}
			finally
			{
				if (elevatedSite != null) {  elevatedSite.Dispose(); }
				if (web != null) { web.Dispose(); }
				if (site != null) {  site.Dispose(); }
			}
		}
		#endregion

		protected override void RenderFieldForDisplay(HtmlTextWriter output)
		{
			if (!String.IsNullOrEmpty(XSLTLink) && (this.Field != null) && (this.ItemFieldValue != null) && (SPContext.Current != null))
			{
				// Reset so output from an earlier render is not written again if GetOutput leaves
				// it unset, e.g. for an empty stylesheet.
				displayoutput = null;
				SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(GetOutput));

				if (displayoutput != null) { output.Write(displayoutput); }
			}
			else
			{
				base.RenderFieldForDisplay(output);
			}
		}
	}
}
