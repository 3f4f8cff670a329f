/*
 * Renders one templated entry per language subweb found directly under the current site
 * collection's navigation node. CreateLanguageSwitches walks the provider's child nodes and hands
 * each to CreateLanguageSwitch with a shared counter that decides when the header, separator,
 * footer or empty templates appear. A web counts only if its property bag has a LanguageSubWeb key
 * and no SuppressWeb entry in Suppress matches it.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using Microsoft.SharePoint.Publishing.Navigation;

namespace LanguageConfigurationSolution.LanguageSwitch
{
	public class LanguageSwitch : LanguageSwitchBase
	{
		
		private PortalSiteMapProvider _Provider = PortalSiteMapProvider.CombinedNavSiteMapProvider;

		public PortalSiteMapProvider Provider
		{
			get
			{
				return _Provider;
			}
			set
			{
				_Provider = value;
			}
		}
		
		/// <summary>
		/// Example: children A, B, C with B suppressed give header, A, separator, C, and count ends
		/// at 2; ignored webs are disposed at once, while shown ones are handed to their container.
		/// </summary>
		private void CreateLanguageSwitch(SPSite site, PortalSiteMapNode node, ref int count)
		{
			// the container keeps the web for the postback events and closes it when it is disposed
			SPWeb subweb = site.OpenWeb(node.WebId);
			{
				bool ignorethis = false;
				if (!subweb.Properties.ContainsKey("LanguageSubWeb"))
					ignorethis = true;
					
				foreach(object suppress in this.Suppress)
				{
					if ( suppress is SuppressWeb )
					{
						SuppressWeb suppressWeb = (SuppressWeb)suppress;
						if ( suppressWeb.Match(subweb) )
						{
							ignorethis = true;
							break;
						}
					}
					else if ( suppress is HtmlGenericControl )
					{
						throw new Exception("Place runat=\"server\"");
					}
				}
			
				if (!ignorethis)
				{
					if ( count == 0 )
					{
						if (HeaderTemplate != null)
							HeaderTemplate.InstantiateIn(this);
					}
					
					if ( count > 0 )
					{
						if (SeperatorTemplate != null)
							SeperatorTemplate.InstantiateIn(this);
					}
					
					PublishingWeb publWeb = null;
					if (PublishingWeb.IsPublishingWeb(subweb))
						publWeb = PublishingWeb.GetPublishingWeb(subweb);
	
					
					LanguageSwitchContainer container = new LanguageSwitchContainer(this, subweb, publWeb);
					
					bool isCurrent = false;
					
					// Walks up from the context web through its parents, so a page deep inside a
					// language subweb still marks that subweb as current.
					for(SPWeb current = SPContext.Current.Web; current != null; current = current.ParentWeb)
					{
						if (current.ID.Equals(subweb.ID))
							isCurrent = true;
					}
					
					if (CurrentTemplate != null && isCurrent)
					{
						base.CurrentTemplate.InstantiateIn(container);
					}
					else
					{
						if (LanguageTemplate != null)
							LanguageTemplate.InstantiateIn(container);
					}
					
					// Adding the container to the tree before binding lets its naming container
					// give template controls unique IDs and lets their command events bubble up to
					// the switch.
					this.Controls.Add(container);

					container.DataBind();
					
					count++;
				}
				else
					subweb.Dispose();
			}
		}

		
		protected override void CreateLanguageSwitches()
		{
			SPSite site = SPContext.Current.Site;
			{			
				int count = 0;
				
				SiteMapNode root = Provider.FindSiteMapNode(site.ServerRelativeUrl);
				
				foreach(SiteMapNode child in root.ChildNodes)
				{
					if ( child is PortalSiteMapNode )
						CreateLanguageSwitch(site, (PortalSiteMapNode) child, ref count);
				}
				
				if ( count > 0 )
				{
					if (FooterTemplate != null)
						FooterTemplate.InstantiateIn(this);
				}
				else
				{
					if (EmptyTemplate != null)
						EmptyTemplate.InstantiateIn(this);
				}
			}
		}
		
	}
}
