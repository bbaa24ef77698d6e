/*
 * Runs the service code under Mono in two ways: composing it through the bootstrapper in this
 * process and calling its control handlers by reflection, or starting the built service under
 * mono-service and signalling it. The tests share the log file, the saved service data and
 * registry keys, so most delete or set these first to keep earlier tests out of their assertions.
 * Extra pieces in this file reach the service only when a test passes Intel.SBA.Tests.dll to
 * Compose as a catalog file; they record or throw so the host's handling of each piece can be
 * checked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Intel.SBA.Common.Configuration;
using Intel.SBA.Common.Contracts;
using Intel.SBA.ConfigurationData;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;
using Intel.SBA.WindowsService;
using Microsoft.Win32;
using Xunit;
using Version = Intel.SBA.Utils.Version;

namespace Intel.SBA.Tests
{
    using ServiceManager = Intel.SBA.ServiceManager.Service.ServiceManager;

    /// <summary>
    /// Composes the service as Program does, or runs it under mono-service, with the event log in the
    /// test folder.
    /// </summary>
    internal static class Service
    {
        public static readonly string LogFile = Path.Combine(SbaLogger.LogFilePath, "SBA.log");
        public static readonly string DataFile = Path.Combine(GlobalApplicationInfo.ApplicationDataPath, "ServiceData.xml");
        /// <summary>
        /// The service's event log files land here, read back through EventLog.
        /// </summary>
        private static readonly string EventLogFolder = Path.Combine(TestFiles.Folder, "eventlog");

        static Service()
        {
            // Mono picks its event log from MONO_EVENTLOG_TYPE; local: with a folder keeps entries
            // as files there, and processes started by Run inherit the variable.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            // The folder holding DataFile must exist, since File.Delete throws
            // DirectoryNotFoundException on a missing folder and the tests delete DataFile first.
            Directory.CreateDirectory(GlobalApplicationInfo.ApplicationDataPath);
        }

        public static string Log
        {
            // Empty until a log exists, so Contains checks fail instead of throwing.
            get { return File.Exists(LogFile) ? File.ReadAllText(LogFile) : ""; }
        }

        public static string EventLog
        {
            // Joins every *.log file in the folder and its subfolders; Directory.GetFiles throws
            // if nothing has created the folder yet.
            get { return string.Join("\n", Array.ConvertAll(Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories), File.ReadAllText)); }
        }

        public static ServiceHostImpl Compose(string[] args, params string[] moreCatalogFiles)
        {
            // Starts from Program's private MefLoadedAssemblies list, copied so the extra catalog
            // files don't change Program's own list.
            var files = new List<string>((List<string>)typeof(Program).GetField("MefLoadedAssemblies", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            files.AddRange(moreCatalogFiles);
            var bootstrapper = new BootstrapperService<RunableWindowsService>(args) { CatalogFiles = files };
            bootstrapper.InitializeContainer();
            // After InitializeContainer has composed everything, the ServiceBase export is the
            // host whose handlers the tests call.
            return (ServiceHostImpl)bootstrapper.Container.GetExportedValue<ServiceBase>();
        }

        /// <summary>
        /// Calls one of ServiceHostImpl's handlers, as the service control manager does.
        /// </summary>
        public static object Call(ServiceHostImpl service, string handler, params object[] args)
        {
            // Handlers are non-public instance methods looked up by name; an exception a handler
            // throws arrives wrapped in TargetInvocationException.
            return typeof(ServiceHostImpl).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        public static string CopyAppFolder(string name)
        {
            // Copies only the top-level files of the built app into a folder per name, overwriting
            // what an earlier run left, so a test can alter its own copy.
            string folder = Directory.CreateDirectory(Path.Combine(TestFiles.Folder, name)).FullName;
            foreach (string file in Directory.GetFiles(TestFiles.AppFolder))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            return folder;
        }

        /// <summary>
        /// A service that ended through Environment.Exit leaves mono-service's lock file behind.
        /// </summary>
        public static Process Run(string appFolder)
        {
            // File.Delete does nothing when no lock file exists.
            File.Delete(Path.Combine(appFolder, "service.lock"));
            // -d: sets the folder the service runs in and -l: the lock file, kept inside the
            // copied app folder.
            string arguments = string.Format("/usr/lib/mono/4.5/mono-service.exe -d:{0} -l:{0}/service.lock Intel.SmallBusinessAdvantage.WindowsService.exe", appFolder);
            return Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// Waits for the service to end, and ends it when it has not within 30 seconds.
        /// </summary>
        public static int ExitCode(Process service)
        {
            // Kill, then the second wait, makes sure ExitCode can be read.
            if (!service.WaitForExit(30000))
                service.Kill();
            service.WaitForExit();
            return service.ExitCode;
        }
    }

    [Service("Recording")]
    public class RecordingPiece : ServicePiece
    {
        /// <summary>
        /// Static so the test can read what the composed piece recorded; the test that uses it
        /// clears it first.
        /// </summary>
        public static readonly List<string> Events = new List<string>();

        public override void Start() { }

        public override void Stop()
        {
            Events.Add("Stop");
        }

        public override void Shutdown()
        {
            Events.Add("Shutdown");
        }

        public override void OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Events.Add(powerStatus.ToString());
        }
    }

    /// <summary>
    /// Throws from Shutdown and OnPowerEvent so a test can check the host still reaches the other
    /// pieces.
    /// </summary>
    [Service("Throwing")]
    public class ThrowingPiece : ServicePiece
    {
        public override void Start() { }

        public override void Stop() { }

        public override void Shutdown()
        {
            throw new InvalidOperationException("shutdown fault");
        }

        public override void OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            throw new InvalidOperationException("power fault");
        }
    }

    [Export(typeof(IWmiProvider))]
    public class FailingWmiProvider : IWmiProvider
    {
        /// <summary>
        /// The constructor throws, so composing this provider fails while the others still have to
        /// register.
        /// </summary>
        public FailingWmiProvider()
        {
            throw new InvalidOperationException("provider fault");
        }

        public string Name { get { return "Failing"; } }

        public void Register() { }

        public void Unregister() { }
    }

    public class ServiceTests
    {
        /// <summary>
        /// Created by the start test so the service has a known installed program to log.
        /// </summary>
        private const string UninstallEntry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SBA-Test-Editor";

        [Fact]
        public void StartsAndStopsUnderMonoService()
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UninstallEntry))
            {
                entry.SetValue("DisplayName", "SBA Test Editor");
                entry.SetValue("DisplayVersion", "2.1");
            }
            File.Delete(Service.LogFile);
            File.Delete(Service.DataFile);
            try
            {
                using (Process service = Service.Run(Service.CopyAppFolder("app")))
                {
                    // Polls the log up to 300 times at 100 ms, about 30 seconds, for the start
                    // message.
                    for (int i = 0; i < 300 && !Service.Log.Contains("The service started."); i++)
                        Thread.Sleep(100);
                    File.Delete(Service.DataFile); // start records the OS version; stop must save again
                    // SIGTERM asks mono-service to stop the service; exit code 0 means the stop
                    // ran cleanly.
                    TestFiles.Run("kill", "-TERM " + service.Id);
                    Assert.Equal(0, Service.ExitCode(service));
                }
            }
            finally
            {
                // Removed even when the run fails, so later runs don't see the entry.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallEntry);
            }

            // (?s) lets . span lines, so the pattern requires these messages in this order
            // anywhere in the log.
            Assert.Matches("(?s)Logger initialized.*Registered ServiceManager.*Installed software: SBA Test Editor 2.1.*Service ready: True.*The service started.*Stopped: .*ServiceManager.*Stop operations completed", Service.Log);
            Assert.True(Directory.Exists(GlobalApplicationInfo.ApplicationGuiDataPath));
            Assert.True(File.Exists(Service.DataFile));
            Assert.Contains("The service started.", Service.EventLog);
            Assert.Contains("The service stopped.", Service.EventLog);
        }

        [Fact]
        public void AnUntrustedNativeLibraryStopsTheStart()
        {
            string app = Service.CopyAppFolder("untrusted");
            File.Copy(TestFiles.Unsigned("MEILib.dll"), Path.Combine(app, "MEILib.dll"));
            using (Process service = Service.Run(app))
            {
                // On Linux only the low byte of the exit status is kept, so -1 reads as 255.
                Assert.Equal(255, Service.ExitCode(service)); // Environment.Exit(-1)
            }
            Assert.Contains(app + "/MEILib.dll is not signed by a trusted publisher", Service.EventLog);

            // A copy signed with a self-signed test certificate still ends the start with 255.
            File.Copy(TestFiles.Signed("MEILib.dll"), Path.Combine(app, "MEILib.dll"), true);
            using (Process service = Service.Run(app))
            {
                Assert.Equal(255, Service.ExitCode(service));
            }
        }

        [Fact]
        public void CultureComesFromTheArgumentThenTheSavedCultureThenEnUs()
        {
            File.Delete(Service.LogFile);
            var data = new ServiceData();
            data.EnrollmentData.LastKnownCulture = "de-DE";
            data.Save();
            // Argument first, then the culture saved in ServiceData, then en-US once the data file
            // is gone.
            Service.Compose(new[] { "-lang", "fr-FR" });
            Assert.Equal("fr-FR", LocalizedMessages.Culture.Name);
            Service.Compose(new string[0]);
            Assert.Equal("de-DE", LocalizedMessages.Culture.Name);
            File.Delete(Service.DataFile);
            Service.Compose(new string[0]);
            Assert.Equal("en-US", LocalizedMessages.Culture.Name);

            // An unknown culture name is logged with the SupportInfo.LoadCultureFails text.
            Service.Compose(new[] { "-lang", "xx-INVALID" });
            Assert.Contains(SupportInfo.LoadCultureFails, Service.Log);
            // An unsigned it-IT satellite resource assembly next to the app makes the load fail
            // with a SecurityException, and the culture falls back to en-US.
            string satellites = Directory.CreateDirectory(Path.Combine(TestFiles.AppFolder, "it-IT")).FullName;
            try
            {
                File.Copy(TestFiles.Unsigned("Intel.SBA.Utils.resources.dll"), Path.Combine(satellites, "Intel.SBA.Utils.resources.dll"));
                File.Delete(Service.LogFile);
                Service.Compose(new[] { "-lang", "it-IT" });
                Assert.Contains("SecurityException", Service.Log);
                Assert.Equal("en-US", LocalizedMessages.Culture.Name);
            }
            finally
            {
                // Removed in finally because every test shares the app folder.
                Directory.Delete(satellites, true);
            }
        }

        [Fact]
        public void ProductUpgradeConvertsTheDataAndRecordsTheRunningVersion()
        {
            // A recorded version of 0.1 makes composition treat this start as an upgrade from 0.1.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intel\SBA"))
                key.SetValue("Version", "0.1");
            File.Delete(Service.DataFile);
            ServiceHostImpl service = Service.Compose(new string[0]);
            Assert.True(ServiceManager.UpgradedFromVersion == new Version("0.1"));
            // The upgrade conversion saves the data file, although it was deleted beforehand.
            Assert.True(File.Exists(Service.DataFile));

            // StartThread writes the running assembly's version into the registry, so the next
            // composition finds no upgrade.
            Service.Call(service, "StartThread");
            string running = typeof(ServiceManager).Assembly.GetName().Version.ToString();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel\SBA"))
                Assert.Equal(running, key.GetValue("Version"));

            File.Delete(Service.DataFile);
            Service.Compose(new string[0]);
            // With no upgrade nothing is converted, so no data file is written.
            Assert.Null(ServiceManager.UpgradedFromVersion);
            Assert.False(File.Exists(Service.DataFile));
        }

        [Fact]
        public void OsUpgradeReinstallsTheWmiRegistrationsOnce()
        {
            File.Delete(Service.LogFile);
            var data = new ServiceData();
            // A saved OS version of 1.0 differs from what WindowsVersion reports, so the next
            // start sees an OS upgrade.
            data.EnrollmentData.OperatingSystemVersionData = new Version("1.0");
            data.Save();
            Service.Call(Service.Compose(new string[0]), "StartThread");
            Assert.True(WindowsVersion.IsOSUpgraded);
            Assert.Contains("Upgrade to newer OS version", Service.Log);
            // The start saves the current OS version, so the second start below sees no change.
            Assert.True(ServiceData.Load().EnrollmentData.OperatingSystemVersionData == WindowsVersion.Version);

            Service.Call(Service.Compose(new string[0]), "StartThread");
            Assert.False(WindowsVersion.IsOSUpgraded);
        }

        [Fact]
        public void WmiRegistrationGoesOnPastAProviderThatCannotBeCreated()
        {
            ServiceHostImpl service = Service.Compose(new string[0], "Intel.SBA.Tests.dll");
            // The log is cleared after composing so only Register's output is checked.
            File.Delete(Service.LogFile);
            ((ServiceHost)service.ServiceHost).WmiProviderHost.Register();
            Assert.Contains("Registered ServiceManager", Service.Log);
            // The failing provider's fault is logged while ServiceManager is still registered.
            Assert.Contains("provider fault", Service.Log);
        }

        [Fact]
        public void PowerShutdownAndPreshutdownReachEveryPieceDespiteOneThatThrows()
        {
            ServiceHostImpl service = Service.Compose(new string[0], "Intel.SBA.Tests.dll");
            RecordingPiece.Events.Clear();
            File.Delete(Service.LogFile);

            // The power handler still returns true although one piece threw.
            Assert.Equal(true, Service.Call(service, "OnPowerEvent", PowerBroadcastStatus.Suspend));
            Service.Call(service, "OnShutdown");
            // 0xf is SERVICE_CONTROL_PRESHUTDOWN; the expected events show the recording piece
            // getting Shutdown once per command despite the throwing piece.
            Service.Call(service, "OnCustomCommand", 0xf);

            Assert.Equal(new[] { "Suspend", "Shutdown", "Stop", "Shutdown", "Stop" }, RecordingPiece.Events);
            // Each fault is logged in order: one from the power event and one per shutdown
            // command.
            Assert.Matches("(?s)power fault.*shutdown fault.*shutdown fault", Service.Log);
        }
    }
}
