using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;

namespace Weltevik.Moss2007.SeoSlugsSolution
{
	/// <summary>
	/// Timer job that writes or removes the SeoSlugsCreatePage adapter's .browser file in
	/// App_Browsers of every IIS zone, depending on Installing.
	/// </summary>
	public class SeoSlugsCreatePageAdapterJobDefinition : SPJobDefinition
	{
		public static Guid JobId = new Guid("{5A9D6823-7BDB-419a-A226-7E4D83DF72FC}");
		public const string JobName = "SeoSlugsCreatePageAdapterJob";
		private const string BROWSERFILENAME = "SeoSlugsCreatePageAdapter.browser";
		private const string APPBROWSER_FOLDER = "App_Browsers";

		public bool Installing
		{
			// The cast fails if Installing was never stored, so set it before running the job.
			get { return (bool)Properties["Installing"]; }
			set { Properties["Installing"] = value; }
		}

		private void Init()
		{
			this.Title = "SeoSlugsCreatePageAdapter Job";
			// This runs after the base constructor, so the name is always JobName. A jobName
			// passed to a constructor is overwritten.
			this.Name = SeoSlugsCreatePageAdapterJobDefinition.JobName;
			// Every instance gets this same fixed Id.
			this.Id = JobId;
		}

		public SeoSlugsCreatePageAdapterJobDefinition()
			: base()
		{
			Init();
		}

		/// <summary>
		/// The base always receives SPJobLockType.None, whatever targetType is.
		/// </summary>
		public SeoSlugsCreatePageAdapterJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
			: base(jobName, service, server, SPJobLockType.None)
		{
			Init();
		}

		public SeoSlugsCreatePageAdapterJobDefinition(string jobName, SPWebApplication webApplication)
			: base(jobName, webApplication, null, SPJobLockType.None)
		{
			Init();
		}

		/// <summary>
		/// Touch all .browser files in the app folder to force them to be recompiled. 
		/// </summary>
		private void TouchBrowserFiles(string path)
		{
			string[] browserFiles = Directory.GetFiles(path, "*.browser");
			for (int i = 0; i < browserFiles.Length; i++)
			{
				string browser = browserFiles[i];
				File.SetLastWriteTime(browser, DateTime.Now);
			}
		}

		private string ConstructAppBrowserPath(SPIisSettings settings)
		{
			string fysPath = settings.Path.ToString();
			return Path.Combine(fysPath, APPBROWSER_FOLDER);
		}

		public override void Execute(Guid targetInstanceId)
		{
			try
			{
				SPWebApplication webApp = this.WebApplication;

				if (Installing)
				{
					Stream resourceStream = GetType().Assembly.GetManifestResourceStream("Weltevik.Moss2007.SeoSlugsSolution.FeatureCode.SeoSlugsCreatePageAdapter.browser");
					if ((resourceStream == null) || (!resourceStream.CanRead))
					{
						throw new Exception("Unable to read the resourcefile");
					}

					//read the browser file contents
					string browserFileContents;
					using (StreamReader sr = new StreamReader(resourceStream))
					{
						browserFileContents = sr.ReadToEnd();
					}
					//Replace some strings to have the browser file point to the correct source
					browserFileContents = browserFileContents.Replace("{707D9AE2-D892-448f-8DC4-4BBC2C95770D}", typeof(SeoSlugsCreatePage_Adapter).FullName + ", " + typeof(SeoSlugsCreatePage_Adapter).Assembly.FullName);

					//copy the file to all AppBrowser locations
					foreach (SPUrlZone zone in webApp.IisSettings.Keys)
					{
						SPIisSettings settings = webApp.IisSettings[zone];
						string appBrowserFolder = ConstructAppBrowserPath(settings);

						string browserFileName = Path.Combine(appBrowserFolder, BROWSERFILENAME);

						//Overwrite the current file
						using (FileStream fs = new FileStream(browserFileName, FileMode.Create, FileAccess.Write))
						{
							using (StreamWriter sw = new StreamWriter(fs))
							{
								sw.Write(browserFileContents);
								sw.Flush();
							}
						}

						//.browser files should be recompiled after changing the instigator otherwise the modified behavior may not take effect.
						TouchBrowserFiles(appBrowserFolder);
					}
				}
				else
				{
					// Only this solution's file is deleted. The other .browser files are only
					// touched.
					foreach (SPUrlZone zone in webApp.IisSettings.Keys)
					{
						SPIisSettings settings = webApp.IisSettings[zone];
						string appBrowserFolder = ConstructAppBrowserPath(settings);
						string browserFileName = Path.Combine(appBrowserFolder, BROWSERFILENAME);
						if (File.Exists(browserFileName))
						{
							File.Delete(browserFileName);
						}

						//.browser files should be recompiled after changing the instigator otherwise the modified behavior may not take effect.
						TouchBrowserFiles(appBrowserFolder);
					}

				}
			}
			catch (Exception)
			{
				//Catch and don't propagate. Otherwise the job will be retried a couple of times before it is deleted.
			}
			finally
			{
				// Runs whether the work succeeded or failed.
				base.Execute(targetInstanceId);
			}
		}
	}
}
