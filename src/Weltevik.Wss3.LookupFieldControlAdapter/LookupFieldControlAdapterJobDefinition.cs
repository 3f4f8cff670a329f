/*
 * Timer job that adds or removes the adapter's .browser file in the App_Browsers folder of each
 * IIS zone of its web application. The Installing value, kept in the job's Properties so it is
 * saved with the job, picks the branch. Installing reads an embedded resource, swaps a placeholder
 * for the adapter's assembly-qualified type name, and writes the result to each zone. Removing
 * deletes the file where it exists. Either way, every .browser file in that folder is given a new
 * write time.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;


namespace Weltevik.Wss3.LookupFieldControlAdapter {
	public class LookupFieldControlAdapterJobDefinition : SPJobDefinition {
		public const string JobName = "LookupFieldControlAdapterJob";
		const string BROWSERFILENAME="LookupFieldControlAdapter.browser";
		const string APPBROWSER_FOLDER = "App_Browsers";

		public bool Installing {
			// Casting an entry that was never set throws, so Installing must be assigned before
			// the job runs; the feature receiver sets it before Update.
			get { return (bool)Properties["Installing"]; }
			set { Properties["Installing"] = value; }
		}

		/// <summary>
		/// The parameterless constructor lets SharePoint rebuild the job from its persisted state.
		/// </summary>
		public LookupFieldControlAdapterJobDefinition() {}
		/// <summary>
		/// The targetType argument is not passed on; the base always receives SPJobLockType.None.
		/// </summary>
		public LookupFieldControlAdapterJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
			:base(jobName,service,server,SPJobLockType.None) {}

		public LookupFieldControlAdapterJobDefinition(string jobName, SPWebApplication webApplication)
			:base(jobName, webApplication, null, SPJobLockType.None) {
			this.Title = "LookupFieldControlAdapter Job";
		}

		void TouchBrowserFiles(string path) {
			// sites needs to be invalidated in order for ASP.NEt to parse it again
			string[] browserfiles= Directory.GetFiles(path, "*.browser");
			for(int i = 0; i < browserfiles.Length; i++) {
				string filename = browserfiles[i];
				File.SetLastWriteTime(filename, DateTime.Now);
			}
		}

		/// <summary>
		/// Example: an IIS path of C:\Inetpub\wwwroot\wss\VirtualDirectories\80 gives
		/// C:\Inetpub\wwwroot\wss\VirtualDirectories\80\App_Browsers.
		/// </summary>
		string ConstructAppBrowserPath(SPIisSettings settings) {
			string iispath=settings.Path.ToString();
			string appbrowserpath=Path.Combine(iispath, APPBROWSER_FOLDER);
			return appbrowserpath;
		}

		public override void Execute(Guid targetInstanceId) {
			try {
				SPWebApplication webApplication = this.WebApplication;
				if(Installing) {
					// read resource file with adapter definition
					Stream resourceStream = GetType().Assembly.GetManifestResourceStream("Weltevik.Wss3.LookupFieldControlAdapter.FeatureCode."+BROWSERFILENAME);
					if(resourceStream == null || !(resourceStream.CanRead)) {
						throw new Exception("Unable to read the resourcefile");
					}

					StreamReader resourceReader = new StreamReader(resourceStream);
					// The reader is not disposed here, and the resource stream stays open until it
					// is collected.
					string filecontent=resourceReader.ReadToEnd();
					// replace marker with concrete Adapter-class and assembly
					filecontent=filecontent.Replace("{707D9AE2-D892-448f-8DC4-4BBC2C95770D}", typeof(LookupFieldControlAdapter).FullName+", "+typeof(LookupFieldControlAdapter).Assembly.FullName);

					// Each zone has its own IIS directory, so the file is written, and its folder
					// touched, once per zone.
					foreach (SPUrlZone zone in webApplication.IisSettings.Keys) {
						SPIisSettings iisSettings=webApplication.IisSettings[zone];
						string appbrowserpath=ConstructAppBrowserPath(iisSettings);
						string fullfilename = Path.Combine(appbrowserpath, BROWSERFILENAME);
						SPSecurity.RunWithElevatedPrivileges(delegate() {
                            EventLog.WriteEntry(GetType().FullName, String.Format("Writing the file \"{0}\"", fullfilename), EventLogEntryType.Information);
						});

						// FileMode.Create overwrites an existing file, so running the install
						// again rewrites the same content; it fails if the App_Browsers folder
						// does not exist.
						using (FileStream fs = new FileStream(fullfilename, FileMode.Create, FileAccess.Write)) {
							using (StreamWriter sw = new StreamWriter(fs)) {
								sw.Write(filecontent);
								sw.Flush();
							}
						}
						// sites needs to be invalidated in order for ASP.NEt to parse it again
						TouchBrowserFiles(appbrowserpath);
					}
				} else {
					foreach (SPUrlZone zone in webApplication.IisSettings.Keys) {
						SPIisSettings iisSettings = webApplication.IisSettings[zone];
						string appbrowserpath = ConstructAppBrowserPath(iisSettings);
						string fullfilename = Path.Combine(appbrowserpath, BROWSERFILENAME);
						// A missing file is only logged, so a second deactivation does not fail.
						if(File.Exists(fullfilename)) {
							SPSecurity.RunWithElevatedPrivileges(delegate() {
                                EventLog.WriteEntry(GetType().FullName, String.Format("Removing the file \"{0}\"", fullfilename), EventLogEntryType.Information);
							});
							File.Delete(fullfilename);
						} else {
							SPSecurity.RunWithElevatedPrivileges(delegate() {
                                EventLog.WriteEntry(GetType().FullName, String.Format("File \"{0}\" is not present, thus not deleted.", fullfilename), EventLogEntryType.Information);
							});
						}
						// sites need to be invalidated in order for ASP.NET to dump the adapter
						TouchBrowserFiles(appbrowserpath);
					}
				}
			} catch(Exception ex) {
				SPSecurity.RunWithElevatedPrivileges(delegate() {
					EventLog.WriteEntry(GetType().FullName, String.Format("Error running the Job.\r\n{0}", ex.ToString()), EventLogEntryType.Error);
				});
				// A bare throw keeps the original stack trace, and base.Execute is reached only
				// when no exception occurred.
				throw;
			}
			base.Execute(targetInstanceId);
		}
	}
}
