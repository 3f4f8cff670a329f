/*
 * Settings page that records which direct subwebs of the root web are language subwebs, which one
 * is the default, and which configuration list to use. The dropdown and checkbox list are filled
 * under elevated privileges from a new SPSite opened by ID, while SaveClick writes the choices to
 * property bags with the current user's rights.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Data;
using Microsoft.SharePoint;

namespace LanguageConfigurationSolution
{
	public class ManageLanguageConfiguration : LayoutsPageBase
	{
		protected LanguageConfigurationSolution.LanguageConfigurationListSelector LCListSelector1;
		
		protected DropDownList DdlDefaultSubWeb;
		
		protected Label lblStatus;
		
		protected CheckBoxList cblRootWebSubWebs;
		
		private DataTable dtRootWebSubWebs;

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);

			// The dropdown is filled only on the first request, so a postback keeps the user's
			// posted selection.
			if (!Page.IsPostBack)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						string defaultSubWeb = site.RootWeb.Properties["LanguageConfigurationDefaultSubWeb"];
						foreach( SPWeb subweb in site.RootWeb.Webs)
						using (subweb)
						{
							ListItem item = new ListItem(subweb.Name, subweb.Name);
							// Matched case-insensitively, so a stored value of "EN" selects a
							// subweb named "en".
							if ( defaultSubWeb != null && String.Compare(subweb.Name, defaultSubWeb, true) == 0 )
							{
								item.Selected = true;
							}
							DdlDefaultSubWeb.Items.Add(item);
						}
					}
				}
				);
			}
		}

		/// <summary>
		/// Runs on every request, so the checkbox list is rebuilt from the current subwebs with Id,
		/// Name and ServerRelativeUrl columns.
		/// </summary>
		protected override void CreateChildControls()
		{
			dtRootWebSubWebs = new DataTable();
			DataColumn dcId = dtRootWebSubWebs.Columns.Add("Id", typeof(Guid) );
			DataColumn dcName = dtRootWebSubWebs.Columns.Add("Name", typeof(string) );
			DataColumn dcServerRelativeUrl = dtRootWebSubWebs.Columns.Add("ServerRelativeUrl", typeof(string) );
			
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					foreach( SPWeb subweb in site.RootWeb.Webs)
					using (subweb)
					{
						DataRow row = dtRootWebSubWebs.NewRow();
						row[dcId] = subweb.ID;
						row[dcName] = subweb.Name;
						row[dcServerRelativeUrl] = subweb.ServerRelativeUrl;
						dtRootWebSubWebs.Rows.Add(row);
					}
				}
			}
			);
			cblRootWebSubWebs.DataSource = dtRootWebSubWebs;
			cblRootWebSubWebs.DataBind();
			
			base.CreateChildControls();
		}
		
		/// <summary>
		/// Only ticks boxes for webs that already have a LanguageSubWeb key and never clears one;
		/// each item's Value must be a web ID, because new Guid throws FormatException on anything
		/// else.
		/// </summary>
		public void CheckLanguageSubWeb(object sender, EventArgs e)
		{
			using (SPSite site = new SPSite(SPContext.Current.Site.ID))
			{
				foreach(ListItem item in ((CheckBoxList)sender).Items)
				{
					SPWeb web = site.OpenWeb(new Guid(item.Value));
					using (web)
					{
						if(web.Properties.ContainsKey("LanguageSubWeb"))
						{
							item.Selected = true;
						}
					}
				}
			}
		}
		
		public void SaveClick(object sender, EventArgs e)
		{
			// Builds the checkbox list before its items are read.
			EnsureChildControls();
			
			if (SPContext.Current != null)
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb rootWeb = site.OpenWeb(site.RootWeb.ID))
					{
						rootWeb.Properties["LanguageConfigurationList"] = LCListSelector1.LanguageConfigurationList;
						rootWeb.Properties["LanguageConfigurationDefaultSubWeb"] = DdlDefaultSubWeb.SelectedValue;
						rootWeb.Properties.Update();
					}
					foreach(ListItem item in cblRootWebSubWebs.Items)
					{
						SPWeb web = site.OpenWeb(new Guid(item.Value));
						using (web)
						{
							if ( item.Selected)
							{
								// Stored as the string "True"; LanguageSwitch only tests whether
								// the key is present, not its value.
								web.Properties["LanguageSubWeb"] = true.ToString();
							}
							else
							{
								web.Properties["LanguageSubWeb"] = null;
							}
							
							web.Properties.Update();
						}
					}
				}
				
				lblStatus.Text = "Saved...";
			}
		}

	}
}
