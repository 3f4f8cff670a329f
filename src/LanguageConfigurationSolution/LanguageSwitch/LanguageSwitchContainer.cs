/*
 * Per-web item control that LanguageSwitch fills from LanguageTemplate or CurrentTemplate; it
 * exposes the switch, the web and its publishing wrapper to binding expressions through Container,
 * and owns the opened SPWeb.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;


namespace LanguageConfigurationSolution.LanguageSwitch
{
	public class LanguageSwitchContainer : WebControl, INamingContainer
	{
		private LanguageSwitchBase _switch;
		private SPWeb _rootweb;
		/// <summary>
		/// Null when the web is not a publishing web.
		/// </summary>
		private PublishingWeb _publishingweb;

		public LanguageSwitchContainer(LanguageSwitchBase languageSwitch, SPWeb rootWeb, PublishingWeb publishingWeb)
		{
			_switch = languageSwitch;
			_rootweb = rootWeb;
			_publishingweb = publishingWeb;
		}
		
		
		/// <summary>
		/// Empty begin and end tags stop WebControl from wrapping each item in its default span, so
		/// only the template markup is written.
		/// </summary>
		public override void RenderBeginTag(HtmlTextWriter writer)
		{}
		
		public override void RenderEndTag(HtmlTextWriter writer)
		{}
		
		public LanguageSwitchBase LanguageSwitch
		{
			get { return _switch; }
		}
		
		public SPWeb RootWeb
		{
			get { return _rootweb; }
		}
		
		public PublishingWeb PublishingWeb
		{
			get { return _publishingweb; }
		}

		// The switch opened the web for this container: it is closed with the container, when the page is done.
		public override void Dispose()
		{
			_rootweb.Dispose();
			base.Dispose();
		}

		public void JumpLanguage(object sender, EventArgs e)
		{
		}
	}
}
