/*
 * Runs once as a timer job to add or remove a .browser file in each IIS zone directory of a web
 * application. When Installing is true, it copies an embedded resource there with a placeholder
 * replaced by the adapter's type name; otherwise it deletes that file. It then touches every
 * .browser file and deletes its own definition.
 */
using System.Diagnostics;
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
namespace SPWebPartManager_ControlAdapter
{
			public class SPWebPartManager_ControlAdapterJobDefinition : SPJobDefinition
			{
						public const string JobName = "SPWebPartManager_ControlAdapterJob";
						
						/// <summary>
						/// Kept in the persisted Properties bag so the flag travels with the saved
						/// job; reading it before it was ever set unboxes null and throws.
						/// </summary>
						public bool Installing
						{
							get{return (bool)Properties["Installing"];}
							set{this.Properties["Installing"] = value;}
						}
						
						public SPWebPartManager_ControlAdapterJobDefinition()
						{
						}
						
						/// <summary>
						/// The lockType argument is not passed on; the base always gets
						/// SPJobLockType.None.
						/// </summary>
						public SPWebPartManager_ControlAdapterJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType lockType)
						: base(jobName, service, server, SPJobLockType.None)
						{
						}
						
						/// <summary>
						/// With SPJobLockType.None the job runs on every server rather than on one,
						/// so each server's files are changed.
						/// </summary>
						public SPWebPartManager_ControlAdapterJobDefinition(string jobName, SPWebApplication webApplication)
						: base(jobName, webApplication, null, SPJobLockType.None)
						{
							this.Title = "SPWebPartManager_ControlAdapter Job";
						}
						
						public override void Execute(Guid targetInstanceId)
						{
							EventLog.WriteEntry(this.GetType().FullName, "Executed");
							SPWebApplication webApplication = WebApplication;
							// Each zone has its own IIS site path, so the file is handled once per
							// zone.
							foreach (SPUrlZone zone in webApplication.IisSettings.Keys)
							{
								SPIisSettings settings = webApplication.IisSettings[zone];
								string path = settings.Path.ToString();
								string browsersPath = System.IO.Path.Combine(path, "App_Browsers");
								string fullfilename = System.IO.Path.Combine(browsersPath, "SPWebPartManager_ControlAdapter.browser");
								if (Installing)
								{
									SPSecurity.RunWithElevatedPrivileges(delegate()
									{
										EventLog.WriteEntry(this.GetType().FullName, String.Format("Writing the file \"{0}\"", fullfilename));
									});
									// FileMode.Create overwrites any earlier copy of the file.
									using (FileStream fileStream = new FileStream(fullfilename, FileMode.Create, FileAccess.Write))
									using (StreamWriter w = new StreamWriter(fileStream))
									using (Stream dataStream = this.GetType().Assembly.GetManifestResourceStream("SPWebPartManager_ControlAdapter.FeatureCode.SPWebPartManager_ControlAdapter.browser"))
									using (StreamReader reader = new StreamReader(dataStream))
									{
										string content = reader.ReadToEnd();
										// Swaps the placeholder token for the assembly-qualified
										// name of SPWebPartManager_ControlAdapter, so the file
										// names the adapter type.
										content = content.Replace("{707D9AE2-D892-448f-8DC4-4BBC2C95770D}", typeof(SPWebPartManager_ControlAdapter).FullName + ", " + typeof(SPWebPartManager_ControlAdapter).Assembly.FullName);
										w.Write(content);
										w.Flush();
										w.Close();
										reader.Close();
									}
									// Changing write times in App_Browsers makes ASP.NET rebuild
									// its browser definitions.
									foreach (string filename in System.IO.Directory.GetFiles(browsersPath, "*.browser"))
									{
										System.IO.File.SetLastWriteTime(filename, DateTime.Now);
									}
								}
								else
								{
									// Remove the file
									if (System.IO.File.Exists(fullfilename))
									{
										SPSecurity.RunWithElevatedPrivileges(delegate()
										{
											EventLog.WriteEntry(this.GetType().FullName, String.Format("Removing the file \"{0}\"", fullfilename));
										});
										System.IO.File.Delete(fullfilename);
									}
									foreach (string filename in System.IO.Directory.GetFiles(browsersPath, "*.browser"))
									{
										System.IO.File.SetLastWriteTime(filename, DateTime.Now);
									}
								}
							}
							
							base.Execute(targetInstanceId);
							Update();
							// Removes this one-time definition, so the feature receiver can create
							// a new one with the same JobName later.
							Delete();
						}
			}
}
