/*
 * Base control holding the six templates and the suppress list a language switch renders from,
 * plus the event path for changing language. CreateChildControls first replaces any template whose
 * Url property is set with one loaded from that path, then calls the derived
 * CreateLanguageSwitches to build the items. A JumpLanguage command raised inside an item bubbles
 * up here, and JumpLanguage stores the chosen web's name in a cookie and redirects to that web.
 */
using System;
using System.ComponentModel;
using System.Collections;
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
	public abstract class LanguageSwitchBase : WebControl, INamingContainer
	{
		private ITemplate _headertemplate;
		private ITemplate _footertemplate;
		private ITemplate _languagetemplate;
		private ITemplate _currenttemplate;
		private ITemplate _seperatortemplate;
		private ITemplate _emptytemplate;
		private string _headertemplateurl;
		private string _footertemplateurl;
		private string _languagetemplateurl;
		private string _currenttemplateurl;
		private string _seperatortemplateurl;
		private string _emptytemplateurl;
		
		/// <summary>
		/// Filled by the page parser from the Suppress inner element; LanguageSwitch acts on
		/// SuppressWeb entries and throws on an HtmlGenericControl entry.
		/// </summary>
		private ArrayList _Suppress = new ArrayList();

		protected abstract void CreateLanguageSwitches();
		
		/// <summary>
		/// TemplateContainer sets the type of Container in binding expressions: header, footer,
		/// separator and empty templates bind against the switch, while language and current
		/// templates bind against the per-web LanguageSwitchContainer.
		/// </summary>
		[TemplateContainer(typeof(LanguageSwitch))]
		[TemplateInstance(TemplateInstance.Single)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ITemplate HeaderTemplate
		{
			get { return _headertemplate; }
			set { _headertemplate = value; }
		}
		
		[TemplateContainer(typeof(LanguageSwitch))]
		[TemplateInstance(TemplateInstance.Single)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ITemplate FooterTemplate
		{
			get {return _footertemplate;}
			set { _footertemplate = value;}
		}
		
		[TemplateContainer(typeof(LanguageSwitchContainer))]
		[TemplateInstance(TemplateInstance.Multiple)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ITemplate LanguageTemplate
		{
			get {return _languagetemplate;}
			set { _languagetemplate = value;}
		}
		
		[TemplateContainer(typeof(LanguageSwitchContainer))]
		[TemplateInstance(TemplateInstance.Single)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ITemplate CurrentTemplate
		{
			get {return _currenttemplate;}
			set { _currenttemplate = value;}
		}
		
		[TemplateContainer(typeof(LanguageSwitch))]
		[TemplateInstance(TemplateInstance.Multiple)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ITemplate SeperatorTemplate
		{
			get {return _seperatortemplate;}
			set { _seperatortemplate = value;}
		}
		
		[TemplateContainer(typeof(LanguageSwitch))]
		[TemplateInstance(TemplateInstance.Single)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ITemplate EmptyTemplate
		{
			get {return _emptytemplate;}
			set { _emptytemplate = value;}
		}
		
		/// <summary>
		/// A non-empty Url property wins over the matching inline template, because
		/// CreateChildControls overwrites the template with Page.LoadTemplate before items are
		/// built.
		/// </summary>
		public string HeaderTemplateUrl
		{
			get {return _headertemplateurl;}
			set { _headertemplateurl = value;}
		}
		
		public string FooterTemplateUrl
		{
			get {return _footertemplateurl;}
			set { _footertemplateurl = value;}
		}
		
		public string LanguageTemplateUrl
		{
			get {return _languagetemplateurl;}
			set { _languagetemplateurl = value;}
		}
		
		public string CurrentTemplateUrl
		{
			get {return _currenttemplateurl;}
			set { _currenttemplateurl = value;}
		}
		
		public string SeperatorTemplateUrl
		{
			get {return _seperatortemplateurl;}
			set { _seperatortemplateurl = value;}
		}
		
		public string EmptyTemplateUrl
		{
			get {return _emptytemplateurl;}
			set { _emptytemplateurl = value;}
		}
		
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ArrayList Suppress
		{
			get
			{
				 return _Suppress;
			}
		}
		
		/// <summary>
		/// Templates have to be settled before CreateLanguageSwitches runs, since that call
		/// instantiates them.
		/// </summary>
		protected override void CreateChildControls()
		{
			if (!String.IsNullOrEmpty(HeaderTemplateUrl))
				HeaderTemplate = this.Page.LoadTemplate(HeaderTemplateUrl);
			if (!String.IsNullOrEmpty(FooterTemplateUrl))
				FooterTemplate = this.Page.LoadTemplate(FooterTemplateUrl);
			if (!String.IsNullOrEmpty(EmptyTemplateUrl))
				EmptyTemplate = this.Page.LoadTemplate(EmptyTemplateUrl);
			if (!String.IsNullOrEmpty(SeperatorTemplateUrl))
				SeperatorTemplate = this.Page.LoadTemplate(SeperatorTemplateUrl);
			if (!String.IsNullOrEmpty(LanguageTemplateUrl))
				LanguageTemplate = this.Page.LoadTemplate(LanguageTemplateUrl);
			if (!String.IsNullOrEmpty(CurrentTemplateUrl))
				CurrentTemplate = this.Page.LoadTemplate(CurrentTemplateUrl);
			CreateLanguageSwitches();
			base.CreateChildControls();
		}

		
		/// <summary>
		/// Style Library address under the current site collection's server-relative URL, so
		/// templates can link assets wherever the site collection sits.
		/// </summary>
		public string StyleLibraryUrl
		{
			get {
				return SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, "/Style Library/");
			}
		}

		// A button in a template with CommandName="JumpLanguage" jumps to its container's web.
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			// Returning true stops the event from bubbling further; any other event or command
			// goes to the base handling.
			CommandEventArgs command = args as CommandEventArgs;
			if (command == null || command.CommandName != "JumpLanguage")
				return base.OnBubbleEvent(source, args);
			JumpLanguage(source, args);
			return true;
		}

		/// <summary>
		/// Finds the nearest LanguageSwitchContainer above the control that raised the command; a
		/// sender outside any container does nothing.
		/// </summary>
		public virtual void JumpLanguage(object sender, EventArgs e)
		{
			for	(Control parent = sender as Control; parent!=null; parent=parent.Parent)
			{
				if ( parent is LanguageSwitchContainer )
				{
					LanguageSwitchContainer container = parent as LanguageSwitchContainer;
					// Reuses an incoming cookie or creates one, stores the target web's Name, its
					// URL segment, and renews expiry to one month from now on each jump.
					HttpCookie cookie = Page.Request.Cookies["DefaultLanguageSubWeb"];
					if (cookie == null)
					{
						cookie = new HttpCookie("DefaultLanguageSubWeb");
					}
					cookie.Value = container.RootWeb.Name;
					cookie.Expires = DateTime.Now.AddMonths(1);
					Page.Response.Cookies.Add(cookie);
					// Response.Redirect with one argument ends the response, so the walk does not
					// go on past the first container found.
					Page.Response.Redirect(container.RootWeb.ServerRelativeUrl);
				}
			}
		}
		
	}
}
