/*
 * Prepares a site collection for the copy job when its feature is activated. It makes sure the
 * root web has a generic list named ContentCopy whose only content types derive from
 * ContentCopyDefinition. The other three receiver events do nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

namespace Weltevik.Moss2007.ContentCopySolution
{
	class ContentCopyFeatureReceiver : SPFeatureReceiver
	{
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			SPSite site = properties.Feature.Parent as SPSite;
			SPList list = null;

			// GetList throws when the URL does not resolve, so any failure here is treated as a
			// missing list, and an existing list is left unchanged.
			try
			{
				list = site.RootWeb.GetList(site.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/ContentCopy");
			}
			catch
			{
				list = null;
			}

			if (list == null)
			{
				Guid newListGuid =
				   site.RootWeb.Lists.Add(
					  "ContentCopy",
					  "ContentCopy",
					  SPListTemplateType.GenericList);

				SPContentType newct = site.RootWeb.ContentTypes["ContentCopyDefinition"];

				list = site.RootWeb.Lists[newListGuid];
				list.ContentTypes.Add(newct);
				list.Update();

				list = site.RootWeb.Lists[newListGuid];
				// Delete the other content types
				for (int i = list.ContentTypes.Count - 1; i >= 0; i--)
				{
					// Walks backwards because each Delete shifts later indexes. Comparing parents
					// keeps the list's copy of ContentCopyDefinition and removes the generic
					// list's default types.
					if (list.ContentTypes[i].Parent.Id != newct.Id)
					{
						list.ContentTypes.Delete(list.ContentTypes[i].Id);
					}
				}
				list.Update();
			}

			
		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
		}

		
		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
		}

		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
		}
	}
}
