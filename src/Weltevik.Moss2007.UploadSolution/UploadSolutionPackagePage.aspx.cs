/*
 * Takes a solution package posted through the upload control and saves it under the server's temp
 * folder. It then upgrades the farm solution with the same file name, or adds the file as a new
 * solution if none exists. A long-operation progress page is shown during the work, and the
 * browser is then sent to the operations page.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Weltevik.Moss2007.UploadSolution
{
    public class UploadSolutionPackagePage : Microsoft.SharePoint.ApplicationPages.GlobalAdminPageBase
    {
        protected Label lblErrorMessage;
        protected HtmlInputFile TextFileName;

        string strTempPath = Path.GetTempPath();

        protected void BtnOk_Clicked(object sender, EventArgs e)
        {
            // GetFileName drops any client directory part, so "C:\pkgs\a.wsp" becomes "a.wsp",
            // which is also the solution-store key below.
            string strFileName = Path.GetFileName(TextFileName.PostedFile.FileName);
            // Plain concatenation works because GetTempPath ends with a separator: "C:\Temp\" +
            // "a.wsp".
            string strTempFileName = strTempPath + strFileName;

            lblErrorMessage.ForeColor = Color.Red;
            try
            {
                // An empty value means no file was chosen, so only the label is set and no
                // operation starts.
                if (TextFileName.Value == "")
                {
                    lblErrorMessage.Text = "Please select the solution file";
                }
                else
                {
                    SPLongOperation Operation = new SPLongOperation(Page);
                    try
                    {
                        Operation.LeadingHTML = "Uploading the solution package";
                        Operation.TrailingHTML = "Adding " + strFileName + " to the solution store..";
                        // Begin renders the progress page from the leading and trailing text, so
                        // both are assigned first.
                        Operation.Begin();

                        // Don't mind if the file is not present, as the following statement will create a new instance
                        if (File.Exists(strTempFileName))
                            File.Delete(strTempFileName);

                        // Save the temp file in the TEMP directory
                        TextFileName.PostedFile.SaveAs(strTempFileName);

                        // A match by file name upgrades the stored solution from the new file
                        // instead of adding a duplicate.
                        if (SPFarm.Local.Solutions[strFileName] != null)
                        {
                            Microsoft.SharePoint.Administration.SPSolution oSolution = SPFarm.Local.Solutions[strFileName];
                            oSolution.Upgrade(strTempFileName);
                        }
                        else
                        {
                            // Upload the .WSP file to the Solution store.
                            SPFarm.Local.Solutions.Add(strTempFileName);
                        }
                        Thread.Sleep(6000);
                        Operation.End(SPContext.Current.Site.Url + @"/_admin/operations.aspx");
                    }
                    finally
                    {
                        if (Operation != null)
                            ((IDisposable)Operation).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as an SPException that keeps only the original message.
                throw new SPException(ex.Message);
            }
        }

    }
}
