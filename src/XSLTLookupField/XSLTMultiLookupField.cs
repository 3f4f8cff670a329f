/*
 * Multi-value lookup control that renders all referenced items through a stylesheet stored in the
 * site collection. RenderFieldForDisplay runs GetOutput with elevated privileges when an XSLT
 * link, field, value and context exist. GetOutput reads the stylesheet, resolves the lookup list
 * by id or title, and loads every referenced item. It passes the declared input parameters to
 * XSLTHelper.Transform and stores the markup in displayoutput. Failures in reading the stylesheet
 * or finding the list are rethrown with the path, list and web id in the message, and the outer
 * catch renders that message instead of the field.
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

namespace XSLTLookupField
{
	[DefaultProperty("FieldName"),
		ToolboxData("<{0}:XSLTMultiLookupField runat=server></{0}:XSLTMultiLookupField>"), 
		Bindable(false), 
		NonVisualControl, 
		ParseChildren(true, ChildrenAsProperties = true), 
		PersistChildren(false)]
    
    public class XSLTMultiLookupField : MultipleLookupField
	{
		private string xslt_link;
		/// <summary>
		/// Markup from GetOutput for the current render; stays null when the stylesheet is empty.
		/// </summary>
		private string displayoutput = null;
		/// <summary>
		/// Filled from inner markup; its Input and InputOutput entries become XSLT parameters in
		/// the empty namespace.
		/// </summary>
		private ParameterCollection _Parameters = new ParameterCollection();

        #region XSLTLink
        [Category("Advanced"), 
			DefaultValue(""), 
			Localizable(false), 
			Bindable(true)]
		public String XSLTLink
		{

			get { return xslt_link; }
			set { xslt_link = value; }
		}
		#endregion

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

                #region Retrieving XSLT
                //Retrieve XSLT from XSLT Link
				String XSLT = null;

				// The link is combined with the root web's folder URL, e.g. /sites/a plus Style
				// Library/multi.xsl gives /sites/a/Style Library/multi.xsl.
				String xsltPath = SPUrlUtility.CombineUrl(elevatedSite.RootWeb.RootFolder.ServerRelativeUrl, 
															this.XSLTLink);
				try
				{
					SPFolder xsltFolder = elevatedSite.RootWeb.GetFolder(xsltPath);
					XSLT = xsltFolder.ParentWeb.GetFileAsString(xsltPath);
				}
				catch (Exception ex)
				{
					// The rethrown message names the resolved path, and the original failure is
					// kept as the inner exception.
					throw new Exception(String.Format("Unable to retrieve XSLT from Url '{0}'", xsltPath), ex);
				}
				#endregion
				
				//Retrieve item(s)
				List<SPListItem> listitems = new List<SPListItem>();
				SPFieldLookup field = (SPFieldLookup)this.Field;
				using (SPWeb LookupWeb = elevatedSite.OpenWeb(field.LookupWebId))
				{
					#region Retrieve listitems
                    SPList Lookuplist = null;

					Guid parsedListId = Guid.Empty;
					try
					{
						// A LookupList that does not parse as a Guid drops to Guid.Empty, which
						// selects the lookup by list title.
						parsedListId = new Guid(field.LookupList);
					}
					catch
					{
						parsedListId = Guid.Empty;
					}

					#region Retrieve SPLookup item(s)
					if (parsedListId != Guid.Empty)
					{
						try
						{
							Lookuplist = LookupWeb.Lists[parsedListId];
						}
						catch (Exception ex)
						{
							// Both branches rethrow with the list value and the web id, and the
							// outer catch turns that text into the rendered output.
							throw new Exception(String.Format("Unable to retrieve list with Guid '{0}' in Web with Guid '{1}'",
															  field.LookupList,
															  field.LookupWebId), ex);
						}
					}
					else
					{
						try
						{
							Lookuplist = LookupWeb.Lists[field.LookupList];
						}
						catch (Exception ex)
						{
							throw new Exception(String.Format("Unable to retrieve list with Name '{0}' in Web with Guid '{1}'",
															  field.LookupList,
															  field.LookupWebId), ex);
						}
					}
					#endregion

					// The value is used directly as a collection with no text parsing; with ids 3
					// and 7 the loop loads two items in that order.
					SPFieldLookupValueCollection lookupValues = (SPFieldLookupValueCollection)this.ItemFieldValue;

					foreach (SPFieldLookupValue lookupValue in lookupValues)
					{
						// One GetItemById call per entry, so a repeated id yields the same item
						// twice in the XML.
						listitems.Add(Lookuplist.GetItemById(lookupValue.LookupId));
					}
					#endregion
				}

				#region XSLT Transformation (optional)
                //Apply the XSL transformation
				if (!String.IsNullOrEmpty(XSLT))
				{
					StringWriter output = new StringWriter();
					XsltArgumentList args = new XsltArgumentList();
					// Each value is evaluated against the current request; a parameter name listed
					// twice makes AddParam throw, which ends in the rendered exception text.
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
				#endregion
			}
			catch (Exception ex)
			{
				displayoutput = ex.ToString();
				
			}
			finally
			{
				if (elevatedSite != null) {  elevatedSite.Dispose(); }
				if (web != null) { web.Dispose(); }
                if (site != null) { site.Dispose(); }
			}
		}
		#endregion

		protected override void RenderFieldForDisplay(HtmlTextWriter output)
		{
			if (!String.IsNullOrEmpty(XSLTLink) && (this.Field != null) && (this.ItemFieldValue != null) && (SPContext.Current != null))
			{
				// Reset so output from an earlier render is not written again when GetOutput
				// leaves it unset.
				displayoutput = null;
				SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(GetOutput));

				if (displayoutput != null) { output.Write(displayoutput); }
			}
			else
			{
				// Without a link, field, value or context, the standard multiple lookup display is
				// rendered.
				base.RenderFieldForDisplay(output);
			}
		}
	}
}
