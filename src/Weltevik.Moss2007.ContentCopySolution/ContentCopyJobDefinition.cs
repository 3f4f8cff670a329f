/*
 * Copies documents from remote SharePoint lists into the site collections of a web application on
 * a timer. Execute opens each site collection as its system account and calls ContentCopy, which
 * reads one configuration row per source from the root web's ContentCopy list and passes it to the
 * overload that does the work. That overload fetches the source list's rows through the Lists web
 * service and downloads each file whose moderation status is "0" with the same credentials. It
 * then adds or overwrites the file at the same server-relative path in the destination web. A file
 * property, sync_ows_Modified, holds the source's modified time, so later runs replace only files
 * this job created and only when the source is newer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

namespace Weltevik.Moss2007.ContentCopySolution
{
	/// <summary>
	/// Job definition which copies the configured remote list content into the sites
	/// </summary>
	public class ContentCopyJobDefinition : SPJobDefinition
	{
		#region Constructors

		public ContentCopyJobDefinition()
		{
		}

		
		public ContentCopyJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
			: base(jobName, service, server, targetType)
		{
		}

		
		/// <summary>
		/// Binds the job to a web application with no specific server and locks it per content
		/// database; the job feature receiver creates it this way.
		/// </summary>
		public ContentCopyJobDefinition(string jobName, SPWebApplication webApplication)
			: base(jobName, webApplication, null, SPJobLockType.ContentDatabase)
		{
			this.Title = "ContentCopy Deployment";
		}
		#endregion Constructors

		//
		//Executes the job definition
		//
		//
		//Loops through all sites
		//
		//
		//Calls ContentCopy to copy the configured content
		//
		public override void Execute(Guid targetInstanceId)
		{
			SPWebApplication webApp = this.Parent as SPWebApplication;
			// Site collections are processed one at a time and independently: an exception is
			// written to the event log, with this class's full name as source, and the loop moves
			// on.
			for (int siteIndex = webApp.Sites.Count - 1; siteIndex >= 0; siteIndex--)
			{
				SPSite site = null;
				try
				{
					site = webApp.Sites[siteIndex];

					// Reopening the site with the system account's token makes the list reads and
					// file writes below run as that account.
					using (SPSite sudo = new SPSite(site.ID, site.SystemAccount.UserToken))
					{
							ContentCopy(sudo);
					}
				}
				catch (Exception ex)
				{
					SPSecurity.RunWithElevatedPrivileges(delegate
					{
						EventLog.WriteEntry(this.GetType().FullName, string.Format("Error occured processing Site Collection \"{0}\":\r\n{1}", site.Url, ex.ToString()), EventLogEntryType.Error);
					});
				}
				finally
				{
					// The site taken from the collection is disposed whether or not the copy
					// succeeded.
					if (site != null) site.Dispose();
				}
			}
		}

		/// <summary>
		/// Recursive scope makes the query return items inside subfolders too, not only the list's
		/// top level.
		/// </summary>
		private const string QO_RECURSIVE = "<QueryOptions><ViewAttributes Scope=\"Recursive\"/></QueryOptions>";

		private XmlNodeList GetListItems(SPWSLists.Lists ListsWS, string ListName)
		{
			XmlDocument spQueryXmlDoc = new XmlDocument();

			spQueryXmlDoc.LoadXml(QO_RECURSIVE);
			// int.MaxValue as the row limit asks for every row in one call; the null view, query
			// and field arguments leave those to the service.
			XmlNode ndListItems = ListsWS.GetListItems(ListName, null, null, null,
				int.MaxValue.ToString(), spQueryXmlDoc.DocumentElement, null);

			// load the node into a XmlDocument
			XmlDocument returnDoc = new XmlDocument();
			returnDoc.XmlResolver = null;

			// Copies the returned node into a document of its own, with no resolver so external
			// references are not fetched, before querying it.
			returnDoc.LoadXml(ndListItems.OuterXml);

			string prefix_z, uri_z, prefix_rs, uri_rs;
			prefix_z = "z";
			uri_z = "#RowsetSchema";
			prefix_rs = "rs";
			uri_rs = "urn:schemas-microsoft-com:rowset";

			XmlNamespaceManager mgr = new XmlNamespaceManager(returnDoc.NameTable);

			mgr.AddNamespace(prefix_z, uri_z);
			mgr.AddNamespace(prefix_rs, uri_rs);

			// The service returns rows as z:row elements under rs:data in these two namespaces; a
			// list with no items yields an empty node list.
			XmlNodeList rowNodes = returnDoc.SelectNodes("//rs:data//z:row", mgr);

			return rowNodes;
		}

		public void ContentCopy(SPSite site)
		{
			try
			{
				// If the root web has no ContentCopy list, this indexer throws and the outer catch
				// ends the pass for this site collection without logging.
				SPList list = site.RootWeb.Lists["ContentCopy"];
				for (int i = list.ItemCount - 1; i >= 0; i--)
				{
					string ContentCopy_SourceFullSiteUrl = (string)list.Items[i]["ContentCopy_SourceFullSiteUrl"];
					string ContentCopy_SourceUserName = (string)list.Items[i]["ContentCopy_SourceUserName"];
					string ContentCopy_SourcePassword = (string)list.Items[i]["ContentCopy_SourcePassword"];
					string ContentCopy_SourceDomain = (string)list.Items[i]["ContentCopy_SourceDomain"];
					string ContentCopy_SourceListName = (string)list.Items[i]["ContentCopy_SourceListName"];
					string ContentCopy_DestSiteUrl = (string)list.Items[i]["ContentCopy_DestSiteUrl"];
					// Each configuration row is handled on its own: a failure is logged with its
					// source list and URL, and the next row is still tried.
					try
					{
						ContentCopy(site, ContentCopy_SourceFullSiteUrl, ContentCopy_SourceUserName, ContentCopy_SourcePassword, ContentCopy_SourceDomain, ContentCopy_SourceListName, ContentCopy_DestSiteUrl);
					}
					catch (Exception ex)
					{
						SPSecurity.RunWithElevatedPrivileges(delegate
						{
							EventLog.WriteEntry(this.GetType().FullName, string.Format("Error occured copying list \"{0}\" of \"{1}\":\r\n{2}", ContentCopy_SourceListName, ContentCopy_SourceFullSiteUrl, ex.ToString()), EventLogEntryType.Error);
						});
					}
				}
			}
			catch { }
		}
		public void ContentCopy(SPSite destsite, string ContentCopy_SourceFullSiteUrl, string ContentCopy_SourceUserName, string ContentCopy_SourcePassword, string ContentCopy_SourceDomain, string ContentCopy_SourceListName, string ContentCopy_DestSiteUrl)
		{
			// Without a user name, the service call and the downloads authenticate as the process
			// identity; a domain is added only when one is configured.
			ICredentials defaultCredentials = CredentialCache.DefaultCredentials;

			if (!String.IsNullOrEmpty(ContentCopy_SourceUserName))
			{
				if (!String.IsNullOrEmpty(ContentCopy_SourceDomain))
				{
					defaultCredentials = new NetworkCredential(ContentCopy_SourceUserName, ContentCopy_SourcePassword, ContentCopy_SourceDomain);
				}
				else
				{
					defaultCredentials = new NetworkCredential(ContentCopy_SourceUserName, ContentCopy_SourcePassword);
				}
			}

			SPWSLists.Lists ListsWS = new SPWSLists.Lists();
			ListsWS.Url = SPUrlUtility.CombineUrl(ContentCopy_SourceFullSiteUrl, "/_vti_bin/Lists.asmx");
			ListsWS.Credentials = defaultCredentials;

			XmlNodeList nodeList = GetListItems(ListsWS, ContentCopy_SourceListName);

			WebClient wc = new WebClient();
			wc.Credentials = defaultCredentials;

			UriBuilder uriBuilder = new UriBuilder(ContentCopy_SourceFullSiteUrl);
			uriBuilder.Path = "";
			Uri rootUrl = uriBuilder.Uri;

			SPWeb destWeb = destsite.OpenWeb(ContentCopy_DestSiteUrl);
			destWeb.AllowUnsafeUpdates = true;

			foreach (XmlNode node in nodeList)
			{
				string ows_FileRef = node.Attributes["ows_FileRef"].Value;
				DateTime ows_Modified = DateTime.Parse(node.Attributes["ows_Modified"].Value, System.Globalization.CultureInfo.InvariantCulture);
				string ows__ModerationStatus = node.Attributes["ows__ModerationStatus"].Value;
				// ows_FileRef has the form id;#path. For example, "12;#sites/a/Docs/f.docx" splits
				// into "12" and "sites/a/Docs/f.docx", and part [1] serves as both download URL
				// and destination path.
				string[] ows_FileRef_parts = ows_FileRef.Split(new string[] { ";#" }, StringSplitOptions.None);

				Uri url = new Uri(rootUrl, ows_FileRef_parts[1]);
				Console.WriteLine(url.ToString());

				// Only rows with status "0" are copied; "3" is reported, and any other value is
				// skipped without output.
				if (ows__ModerationStatus == "3")
				{
					Console.WriteLine("File is unpublished");
				}
				else if (ows__ModerationStatus == "0")
				{
					try
					{
						System.IO.Stream stream = wc.OpenRead(url);

						// The download is buffered in memory and rewound so that Files.Add reads
						// it from the start.
						System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
						stream.CopyTo(memoryStream);
						stream.Close();
						memoryStream.Position = 0;

						SPFile spfile = destWeb.GetFile(ows_FileRef_parts[1]);
						if (spfile.Exists)
						{
							// Files without the marker property were not written by this job and
							// are left untouched; a marked file is replaced only when the source's
							// modified time is later.
							if (spfile.Properties.ContainsKey("sync_ows_Modified"))
							{
								DateTime spfile_sync_ows_Modified = (DateTime)spfile.Properties["sync_ows_Modified"];
								if (ows_Modified > spfile_sync_ows_Modified)
								{
									if (spfile.CheckOutStatus == SPFile.SPCheckOutStatus.None)
									{
										spfile.CheckOut();
									}

									// Overwrite is true here. The file is then checked in if still
									// checked out, approved when the library uses content
									// approval, and published, so the new version becomes visible.
									SPFile uploadedFile = spfile.ParentFolder.Files.Add(ows_FileRef_parts[1], memoryStream, true);

									uploadedFile.Properties["sync_ows_Modified"] = ows_Modified;
									uploadedFile.Update();

									if (uploadedFile.CheckOutStatus != SPFile.SPCheckOutStatus.None)
									{
										uploadedFile.CheckIn(string.Empty);
									}

									if (uploadedFile.Item.ParentList.EnableModeration)
									{
										uploadedFile.Approve(string.Empty);
									}
									uploadedFile.Publish(string.Empty);
								}
							}
							else
							{
								Console.WriteLine("File already exists and is not uploaded via Sync");
							}
						}
						else
						{
							// Missing folders are created top-down. For example, with Docs present
							// and Docs/A/B absent, B then A are pushed; A is then created under
							// Docs and B under A.
							Stack<string> createFoldersList = new Stack<string>();
							SPFolder folder = spfile.ParentFolder;

							while (folder.Exists == false)
							{
								createFoldersList.Push(folder.Name);
								folder = folder.ParentFolder;
							}
							while (createFoldersList.Count > 0)
							{
								folder = folder.SubFolders.Add(createFoldersList.Pop());
							}

							SPFile uploadedFile = spfile.ParentFolder.Files.Add(ows_FileRef_parts[1], memoryStream, false);

							// Adding the marker lets later runs recognise this file as one the job
							// may update.
							uploadedFile.Properties.Add("sync_ows_Modified", ows_Modified);
							uploadedFile.Update();

							if (uploadedFile.CheckOutStatus != SPFile.SPCheckOutStatus.None)
							{
								uploadedFile.CheckIn(string.Empty);
							}

							if (uploadedFile.Item.ParentList.EnableModeration)
							{
								uploadedFile.Approve(string.Empty);
							}
							uploadedFile.Publish(string.Empty);
						}
					}
					catch (Exception e)
					{
						// Any failure for one file, whether download or upload, is printed, and
						// the loop continues with the next row.
						Console.WriteLine("Failed to receive file");
					}
				}
			}
			destWeb.Dispose();
		}
	}
}
