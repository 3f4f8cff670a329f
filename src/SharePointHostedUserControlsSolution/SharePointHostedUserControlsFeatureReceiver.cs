using System;
using System.Diagnostics;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace SharePointHostedUserControlsSolution
{
  public class SharePointHostedUserControlsFeatureReceiver : SPFeatureReceiver
  {
    private const string VIRTUALPATH = "~/UserControls/*";
    /// <summary>
    /// Applies the farm's web service modifications to the web.config files. On
    /// UnauthorizedAccessException it writes an error to the event log under elevated privileges,
    /// using the type name as source, then rethrows so activation or deactivation fails.
    /// </summary>
    private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
    {
      try
      {
        webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
      }
      catch (System.UnauthorizedAccessException ex)
      {
        SPSecurity.RunWithElevatedPrivileges(delegate()
        {
          EventLog.WriteEntry(this.GetType().FullName, string.Format(@"Exception occured running the FeatureReceiver when ApplyWebConfigModifications was called.{0}If you give WSS_WPG user account full permission to the config folder the error will disappear!{0}{1}",
                                                                         Environment.NewLine, ex.ToString()),
                                    System.Diagnostics.EventLogEntryType.Error);
        });
        throw;
      }

    }
    /// <summary>
    /// Type name plus assembly full name, shared by both modifications, so deactivation can find
    /// exactly the entries this receiver added.
    /// </summary>
    private string Owner
    {
      get { return this.GetType().FullName + ", " + this.GetType().Assembly.FullName; }
    }
    /// <summary>
    /// The Name XPath matches on VirtualPath, so EnsureChildNode keeps at most one such node under
    /// PageParserPaths when the change is applied again.
    /// </summary>
    private SPWebConfigModification AddPageParserPath_modification
    {
      get
      {
        return new SPWebConfigModification(
                                           string.Format(@"PageParserPath[@VirtualPath='{0}']", VIRTUALPATH),
                                           "configuration/SharePoint/SafeMode/PageParserPaths"
                                            )
        {
          Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
          Value = string.Format(@"<PageParserPath VirtualPath=""{0}"" CompilationMode=""Always"" AllowServerSideScript=""True"" AllowUnsafeControls=""False"" />", VIRTUALPATH),
          Owner = this.Owner
        };
      }
    }
    /// <summary>
    /// Matched by Src under SafeControls, covering subfolders of the same virtual path.
    /// </summary>
    private SPWebConfigModification AddSafeControl_modification
    {
      get
      {
        return new SPWebConfigModification(
                                           string.Format(@"SafeControl[@Src='{0}']", VIRTUALPATH),
                                           "configuration/SharePoint/SafeControls"
                                           )
        {
          Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
          Value = string.Format(@"<SafeControl Src=""{0}"" IncludeSubFolders=""True"" Safe=""True"" AllowRemoteDesigner=""True"" />", VIRTUALPATH),
          Owner = this.Owner
        };
      }
    }
    public override void FeatureActivated(SPFeatureReceiverProperties properties)
    {
      var webApp = properties.Feature.Parent as SPWebApplication;
      // Any parent other than a web application leaves configuration untouched.
      if (webApp == null) return;

      // add the web.config modifications to the webapplication object
      webApp.WebConfigModifications.Add(AddPageParserPath_modification);
      webApp.WebConfigModifications.Add(AddSafeControl_modification);
      // Saves the modification list before the farm-wide apply runs.
      webApp.Update();

      ApplyWebConfigModificationsToFarm(webApp);
    }


    public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
    {
      var webApp = properties.Feature.Parent as SPWebApplication;
      if (webApp == null) return;

      // Walks backward because RemoveAt shifts later items down; with three entries, removing
      // index 2 leaves indices 0 and 1 unchanged.
      for (int i = webApp.WebConfigModifications.Count - 1; i >= 0; i--)
      {
        try
        {
          SPWebConfigModification modification = webApp.WebConfigModifications[i];
          // The owner comparison ignores case.
          if (string.Compare(modification.Owner, this.Owner, true) == 0)
          {
            webApp.WebConfigModifications.RemoveAt(i);
          }
        }
        catch (Exception)
        {
        }
      }

      webApp.Update();
      // Applies again so the web.config files lose the removed entries.
      ApplyWebConfigModificationsToFarm(webApp);
    }

    public override void FeatureInstalled(SPFeatureReceiverProperties properties)
    {
    }

    public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
    {
    }
  }
}
