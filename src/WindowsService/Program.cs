/*
 * Entry point of the service process. The static constructor picks the native DLLs to verify and
 * the MEF catalog assemblies, the second set depending on whether the platform has the HECI
 * feature. Main verifies the native DLLs, installs a last-chance handler that writes to the event
 * log and exits, starts the logger and creates the data folders on a background thread. It then
 * hands control to a bootstrapper built for the Windows service runnable. Failures in logger
 * start-up and folder creation are caught on the spot, so neither stops the startup.
 */
#define TestSafeCode

using System;
using System.Diagnostics;
using System.Threading;
using Intel.SBA.Common.Contracts;
using Intel.SBA.Utils;
using Configuration = Intel.SBA.Common.Configuration;
using System.Collections.Generic;
using Intel.SBA.Security.Authenticode;

namespace Intel.SBA.WindowsService
{
    static class Program
    {
        /// <summary>
        /// Native DLLs passed to SafeCode.TestSafeCode at the top of Main, before the handler,
        /// logger or any thread is set up.
        /// </summary>
        private static readonly List<string> UnmanagedAssemblies;
        /// <summary>
        /// Assemblies given to the bootstrapper as its catalog files; the static constructor fixes
        /// which list is used, once per process.
        /// </summary>
        private static readonly List<string> MefLoadedAssemblies;
        static Program()
        {
            UnmanagedAssemblies = new List<string>
                                       {
                                           "UpdateServiceCProxy.dll",
                                           "MEILib.dll"
                                       };

            // Without HECI the list has 17 entries: the 15 of the HECI list plus the two
            // EnergySaver assemblies.
            if (PlatformFeatureManager.Instance.HasFeature(PlatformFeature.HECI))
            {
                MefLoadedAssemblies = new List<string>
                                          {
                                              "Intel.SBA.Utils.dll",
                                              "Intel.SmallBusinessAdvantage.WindowsService.exe",
                                              "Intel.SBA.ConfigurationData.dll",
                                              "Intel.SmallBusinessAdvantage.UsbBlocker.Service.dll",
                                              "Intel.SmallBusinessAdvantage.General.Enrollment.dll",
                                              "Intel.SBA.ServiceManager.Common.dll",
                                              "Intel.SmallBusinessAdvantage.SoftwareMonitor.Service.dll",
                                              "Intel.SmallBusinessAdvantage.General.MessageEvent.dll",
                                              "Intel.SmallBusinessAdvantage.HealthCenter.Service.dll",
                                              "Intel.SBA.UsbBlocker.Common.dll",
                                              "Intel.SBA.SoftwareMonitor.Common.dll",
                                              "Intel.SBA.PCHealthCenter.Common.dll",
                                              "Intel.SBA.BackupRecover.Common.dll",
                                              "Intel.SmallBusinessAdvantage.BackupRecover.Service.dll",
                                              "Intel.SmallBusinessAdvantage.BackupRecover.WmiEvent.dll"
                                          };
            }
            else
            {
                MefLoadedAssemblies = new List<string>
                                          {
                                              "Intel.SBA.Utils.dll",
                                              "Intel.SmallBusinessAdvantage.WindowsService.exe",
                                              "Intel.SBA.ConfigurationData.dll",
                                              "Intel.SmallBusinessAdvantage.UsbBlocker.Service.dll",
                                              "Intel.SmallBusinessAdvantage.General.Enrollment.dll",
                                              "Intel.SBA.ServiceManager.Common.dll",
                                              "Intel.SmallBusinessAdvantage.SoftwareMonitor.Service.dll",
                                              "Intel.SmallBusinessAdvantage.General.MessageEvent.dll",
                                              "Intel.SmallBusinessAdvantage.HealthCenter.Service.dll",
                                              "Intel.SBA.UsbBlocker.Common.dll",
                                              "Intel.SBA.SoftwareMonitor.Common.dll",
                                              "Intel.SBA.PCHealthCenter.Common.dll",
                                              "Intel.SBA.EnergySaver.Common.dll",
                                              "Intel.SBA.BackupRecover.Common.dll",
                                              "Intel.SmallBusinessAdvantage.BackupRecover.Service.dll",
                                              "Intel.SmallBusinessAdvantage.BackupRecover.WmiEvent.dll",
                                              "Intel.SBA.EnergySaver.Service.dll"
                                          };
            }

        }
        // The main entry point for the process
        static void Main(string[] args)
        {
            // Fixed at false, so the debugger break and the console runnable below are skipped and
            // the process runs as a Windows service; setting it true breaks into the debugger and
            // runs RunableConsoleService instead.
            bool isConsole = false;

            if (isConsole)
            {
                // Use the debugger to autostart the application. No hard coded path necessary
                Debugger.Break();
            }
            SafeCode.TestSafeCode(UnmanagedAssemblies, null);

            // Registered before any thread is started, so an exception escaping any thread from
            // here on is written to the event log and ends the process.
            AppDomain.CurrentDomain.UnhandledException += unhandledExceptionEventHandler;

            // A logger that fails to start is ignored, and the service still starts.
            try
            {
                InitLogger();
                if (SbaLogger.Instance != null)
                    SbaLogger.Instance.Verbose("from startup.");
            }
            catch (Exception)
            {
            }

            // Folder creation runs in parallel with bootstrapping and is never joined, so nothing
            // below waits for the log and data folders to exist.
            Thread createServiceDirectoryThread = new Thread(CreateServiceDirectoryThread) { Name="CreateServiceDirectoryThread" };
            createServiceDirectoryThread.Start();


            try
            {
                IRunable runableHost;
                if (isConsole)
                {
                    runableHost = new BootstrapperService<RunableConsoleService>(args)
                    {
                        CatalogFiles = MefLoadedAssemblies
                    };
                }
                else
                {
                    // CatalogFiles receives the list built in the static constructor; the type
                    // argument names the runnable the bootstrapper works with.
                    runableHost = new BootstrapperService<RunableWindowsService>(args)
                    {
                        CatalogFiles = MefLoadedAssemblies
                    };
                }

                runableHost.Run();

            }
            catch (Exception ex)
            {
                // Logged as critical; Main then returns without rethrowing.
                SbaLogger.Instance.Critical(ex, SupportInfo.StartSBAServiceFails);
            }
        }

        /// <summary>
        /// Thread body: a failure creating folders is logged as a warning instead of reaching the
        /// unhandled-exception handler.
        /// </summary>
        static void CreateServiceDirectoryThread()
        {
            try
            {
                CreateServiceDirectory();
            }
            catch (Exception ex)
            {
                SbaLogger.Instance.Warning(ex);
            }
        }


        /// <summary>
        /// Last-chance handler: writes the localized unhandled-exception text, the restart message
        /// and the exception details to the event log, then exits with code -1.
        /// </summary>
        private static void unhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception ex = (Exception)args.ExceptionObject;
            SafeCode.WriteToEventLog(String.Format(LocalizedMessages.GetMessage(MessagesId.UnhandledException), LocalizedMessages.GetMessage(MessagesId.ServiceRestartMessage)) + Environment.NewLine + ex, EventLogEntryType.Error, true);
            Environment.Exit(-1);
        }

        private static void InitLogger()
        {
            SbaLogger.Instance.Init(LocalizedMessages.GetMessage(NonLocalizedMessagesId.NonlocalizedLoggerInit));
        }

        private static void CreateServiceDirectory()
        {
            // Creates the log folder and the GUI data folder with their access control set, then
            // the service's root data folder.
            FileSystemAccessControl.CreateDirectoryAndSetACL(SbaLogger.LogFilePath, true);
            FileSystemAccessControl.CreateDirectoryAndSetACL(Configuration.GlobalApplicationInfo.ApplicationGuiDataPath, true);
            FileSystemAccessControl.CreateServiceRootDataFolder(Configuration.GlobalApplicationInfo.ApplicationDataPath);
        }   
    }

}
