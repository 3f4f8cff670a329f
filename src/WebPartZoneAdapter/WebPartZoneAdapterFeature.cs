/*
 * Feature activation and deactivation on a web application each schedule a one-time timer job.
 * Activation creates the job with Installing set to true, which adds the zone adapter's browser
 * file. Deactivation sets it to false, which removes the file. Update persists the job so the
 * timer service runs it later.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web.Configuration;
using Microsoft.SharePoint.WebPartPages;

namespace WebPartZoneAdapter
{
  class WebPartZoneAdapterFeature : SPFeatureReceiver
  {
    public override void FeatureActivated(SPFeatureReceiverProperties properties)
    {
      // Get the parent web application
      SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
      // The receiver acts only when the feature's parent is a web application; any other parent
      // makes the call do nothing.
      if (webApp == null)
        return;

      WebPartZoneAdapterJobDefinition job = new WebPartZoneAdapterJobDefinition(WebPartZoneAdapterJobDefinition.JobName, webApp);
      // The flag is set before Update so it is saved with the job definition and can be read when
      // Execute runs.
      job.Installing = true;
      job.Schedule = new SPOneTimeSchedule(DateTime.Now); // Start immediately
      job.Update();
    }

    public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
    {
      // Get the parent web application
      SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
      if (webApp == null)
        return;

      WebPartZoneAdapterJobDefinition job = new WebPartZoneAdapterJobDefinition(WebPartZoneAdapterJobDefinition.JobName, webApp);
      job.Installing = false;
      job.Schedule = new SPOneTimeSchedule(DateTime.Now); // Start immediately
      job.Update();
    }

    public override void FeatureInstalled(SPFeatureReceiverProperties properties)
    {
    }

    public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
    {
    }
  }
}
