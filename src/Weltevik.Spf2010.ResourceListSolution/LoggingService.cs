using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Weltevik.Spf2010.ResourceListSolution {
    /// <summary>
    /// This class is used to wrap objects that need to be logged to the SharePoint ULS log
    /// </summary>
    [System.Runtime.InteropServices.Guid("4349A4B9-C669-49FF-B358-9F723020B5FF")]
    public class LoggingService : SPDiagnosticsServiceBase {
        /// <summary>
        /// The categories that we can register 
        /// </summary>
        public static class Categories {
            /// <summary>
            /// The resource list reader category
            /// </summary>
            public static string ResourceListReader = "ResourceListReader";

            public static string Features = "Features";
        }

        /// <summary>
        /// Gets the logging service.
        /// </summary>
        /// <value>The local logging service.</value>
        public static LoggingService Local {
            get {
                // Returns null when the service is not registered in the farm, which is why every
                // caller checks for null.
                return SPFarm.Local.Services.GetValue<LoggingService>(DefaultName);
            }
        }

        /// <summary>
        /// Gets the default service name
        /// </summary>
        /// <value>The default name of the service.</value>
        public static string DefaultName {
            get {
                // Gives "Weltevik.Spf2010.ResourceListSolution Logging Service". The constructor
                // and Local use the same name, so Local finds the registered instance.
                return AreaName + " Logging Service";
            }
        }

        /// <summary>
        /// Gets the namespace name
        /// </summary>
        /// <value>The name of the area.</value>
        public static string AreaName {
            get {
                // This value is also the area name that categories are looked up under and the
                // event source registry key name.
                return "Weltevik.Spf2010.ResourceListSolution";
            }
        }

        #region Constructor and Application Registration

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingService"/> class.
        /// </summary>
        public LoggingService()
            : base(DefaultName, SPFarm.Local) {
        }

        /// <summary>
        /// Defines the logging "areas" for our solution
        /// </summary>
        /// <returns></returns>
        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas() {
            List<SPDiagnosticsArea> areas = new List<SPDiagnosticsArea>();
            areas.Add(new SPDiagnosticsArea(AreaName,
                                            0,
                                            0,
                                            false,
                                            new List<SPDiagnosticsCategory>(new SPDiagnosticsCategory[]{
                                                new SPDiagnosticsCategory(Categories.ResourceListReader,null, TraceSeverity.Verbose, EventSeverity.Information,0,0,false,true),
                                                new SPDiagnosticsCategory(Categories.Features, null, TraceSeverity.Verbose, EventSeverity.Information,0,0,false,true),
                                            })));
            return areas;
        }

        /// <summary>
        /// The write trace used for trace messages
        /// </summary>
        /// <param name="categoryName">The category name.</param>
        /// <param name="traceSeverity">The trace severity.</param>
        /// <param name="format">The format.</param>
        /// <param name="arg">The arg.</param>
        public static void WriteTrace(string categoryName, TraceSeverity traceSeverity, string format, params string[] arg) {
            // string.Format runs outside the try in the target overload, so a mismatched format
            // throws to the caller.
            WriteTrace(categoryName, traceSeverity, string.Format(format, arg));
        }

        /// <summary>
        /// The write trace used for trace messages
        /// </summary>
        /// <param name="categoryName">The category name</param>
        /// <param name="traceSeverity">The traceseverity</param>
        /// <param name="message">the message to compose</param>
        public static void WriteTrace(string categoryName, TraceSeverity traceSeverity, string message) {
            // don't write empty message
            if (string.IsNullOrEmpty(message)) return;

            // Every failure is swallowed, so tracing never throws from here.
            try {
                LoggingService service = LoggingService.Local;
                if (service != null) {
                    SPDiagnosticsCategory category = service.Areas[AreaName].Categories[categoryName];
                    service.WriteTrace(1U, category, traceSeverity, message);
                }
            } catch { }
        }

        /// <summary>
        /// The write event used for logging actual events in the EventViewer
        /// </summary>
        /// <param name="categoryName">The category name.</param>
        /// <param name="eventSeverity">The event severity.</param>
        /// <param name="format">The format.</param>
        /// <param name="arg">The arg.</param>
        public static void WriteEvent(string categoryName, EventSeverity eventSeverity, string format, params string[] arg) {
            // string.Format runs outside the try, so a mismatched format throws to the caller.
            WriteEvent(categoryName, eventSeverity, string.Format(format, arg));
        }

        /// <summary>
        /// The write event used for logging actual events in the EventViewer
        /// </summary>
        /// <param name="categoryName">The category name</param>
        /// <param name="eventSeverity">The event severity.</param>
        /// <param name="message">the message to compose</param>
        public static void WriteEvent(string categoryName, EventSeverity eventSeverity, string message) {
            // don't write empty message
            if (string.IsNullOrEmpty(message)) return;
            
            try {
                LoggingService lService = LoggingService.Local;
                if (lService != null) {
                    SPDiagnosticsCategory category = lService.Areas[AreaName].Categories[categoryName];
                    lService.WriteEvent((ushort)1, category, eventSeverity, message);
                }
            } catch { }
        }

        /// <summary>
        /// Register the Logging service 
        /// </summary>
        /// <param name="farm">the farm to use for registretion</param>
        public static void RegisterLoggingService(SPFarm farm) {
            if (farm != null) {
                LoggingService service = LoggingService.Local;
                // The service is created once. Update persists it, and Provision runs only when it
                // is not already online.
                if (service == null) {
                    service = new LoggingService();
                    service.Update();
                    if (service.Status != SPObjectStatus.Online)
                        service.Provision();
                }

                // register the EventSource
                foreach (SPServer server in farm.Servers) {
                    // Needs registry access to each farm server. An unreachable server throws,
                    // which ends the loop and the feature activation.
                    RegistryKey rkBaseRemote = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server.Address);
                    if (rkBaseRemote != null) {
                        // Opened writable so the event source subkey can be created.
                        RegistryKey rkEventLogService = rkBaseRemote.OpenSubKey(EventLogApplicationRegistryKeyPath, true);
                        if (rkEventLogService != null) {
                            // Opened read-only, only to test whether the key exists.
                            RegistryKey rkAppName = rkEventLogService.OpenSubKey(AreaName);
                            // Create registry key if it does not exist.
                            if (rkAppName == null) {
                                rkAppName = rkEventLogService.CreateSubKey(
                                    AreaName,
                                    RegistryKeyPermissionCheck.ReadWriteSubTree);

                                // Set message file if it does not exist.
                                rkAppName.SetValue("EventMessageFile", @"C:\Windows\Microsoft.NET\Framework\v2.0.50727\EventLogMessages.dll", RegistryValueKind.String);
                            }
                            rkAppName.Close();
                            rkEventLogService.Close();
                        }
                        rkBaseRemote.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Unregister the Logging service 
        /// </summary>
        /// <param name="farm">the farm to use for unregistration</param>
        public static void UnRegisterLoggingService(SPFarm farm) {
            if (farm != null) {
                LoggingService service = LoggingService.Local;
                // The farm service is deleted before the registry cleanup; a failure on a server
                // below leaves the service already removed.
                if (service != null)
                    service.Delete();

                // unregister the EventSource
                foreach (SPServer server in farm.Servers) {
                    RegistryKey rkBaseRemote = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server.Address);
                    if (rkBaseRemote != null) {
                        RegistryKey rkEventLogService = rkBaseRemote.OpenSubKey(EventLogApplicationRegistryKeyPath, true);
                        if (rkEventLogService != null) {
                            RegistryKey rkAppName = rkEventLogService.OpenSubKey(AreaName);
                            // Delete registry key if it exists.
                            if (rkAppName != null) {
                                // The handle is closed before the key is deleted. DeleteSubKey
                                // throws if the key has subkeys.
                                rkAppName.Close();
                                rkEventLogService.DeleteSubKey(AreaName);
                            }
                            rkEventLogService.Close();
                        }
                        rkBaseRemote.Close();
                    }
                }
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Registry key path for EventLog Source applications.
        /// </summary>
        private const string EventLogApplicationRegistryKeyPath = @"SYSTEM\CurrentControlSet\services\eventlog\Application";
        #endregion
    }
}
