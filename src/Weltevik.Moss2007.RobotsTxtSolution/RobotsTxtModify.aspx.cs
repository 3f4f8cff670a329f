/*
 * Shows the site collection root web's Robots.txt in a text box, with its last-modified time and
 * editor, and on save writes the box's text back over that file before reloading the display.
 */
using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Moss2007.RobotsTxtSolution
{
	public class RobotsTxtModify : Microsoft.SharePoint.WebControls.LayoutsPageBase
	{
		protected System.Web.UI.WebControls.TextBox tbContent;
		protected System.Web.UI.WebControls.Label lblLastModified;

		protected System.Web.UI.WebControls.Label lblLastModifiedBy;
	
		protected override void OnLoad(EventArgs e)
		{
			// Filling only on the first request keeps the user's edits in tbContent from being
			// replaced on postback.
			if (!Page.IsPostBack)
			{			
				Populate();			
			}
			base.OnLoad (e);
		}

		private void Populate()
		{
			// Any exception stops filling at that point and is ignored, so later controls stay
			// unchanged.
			try
			{
				tbContent.Text = SPContext.Current.Site.RootWeb.GetFileAsString("Robots.txt");

				SPFile result = SPContext.Current.Site.RootWeb.GetFile("Robots.txt");
				lblLastModified.Text = result.TimeLastModified.ToString();
				lblLastModifiedBy.Text = result.ModifiedBy.Name;
			}
			catch
			{
			}
		}
		protected void btnSave_Click(object sender, System.EventArgs e)
		{
			MemoryStream newFileContent = new MemoryStream();
			StreamWriter netStreamWriter = new StreamWriter(newFileContent); 
			netStreamWriter.Write(tbContent.Text); 
			netStreamWriter.Flush();
			// Writing left the stream at its end, so it is rewound for Files.Add to read the whole
			// text.
			newFileContent.Seek(0, SeekOrigin.Begin);
			// Passing true overwrites an existing Robots.txt in the root folder.
			SPFile result = SPContext.Current.Site.RootWeb.RootFolder.Files.Add("Robots.txt",newFileContent, true);
			// Reloading shows the saved text and the new modification details.
			Populate();
		}
	}
}
