/*
 * Runs the service pieces discovered by MEF. Start reinstalls utilities when the OS was upgraded,
 * registers the WMI providers and starts the ServiceManager piece first. It runs the software
 * monitor on its own thread and every other piece in turn, then marks the service ready only after
 * the software monitor has finished starting. Stop, Shutdown and OnPowerEvent visit every piece,
 * logging each failure and moving on. The OS version stored in the enrollment data is updated and
 * saved on each start.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using Intel.SBA.Common.Contracts;
using Intel.SBA.Utils;
using System.ServiceProcess;
using Intel.SBA.ConfigurationData;
using System;
using Intel.SBA.ServiceManager.Service;
using System.Threading;
using Intel.SBA.ServiceManager.Common;
using Version = Intel.SBA.Utils.Version;

namespace Intel.SBA.WindowsService
{
    using ServiceManager = Intel.SBA.ServiceManager.Service.ServiceManager;
 
    [Export(typeof(IServiceHost))]
    class ServiceHost : IServiceHost
    {
        /// <summary>
        /// Holds the OS version seen on the previous start; HandleOSUpgrade reads it and
        /// UpdateWindowsVersion overwrites it.
        /// </summary>
        private EnrollmentData _enrollmentData;
        private readonly ILogger _logger;
        /// <summary>
        /// Set by MEF after construction; saved by UpdateWindowsVersion during Start and again at
        /// the end of Stop.
        /// </summary>
        [Import]
        private IServiceData _serviceData;
        private ServiceManager _serviceManager;
        /// <summary>
        /// Threads spawned during Start; Stop aborts and joins them so a piece still starting
        /// doesn't keep running once stopping begins.
        /// </summary>
        private List<Thread> _startupThreads = new List<Thread>();


        public ServiceHost()
        {
            Services = new List<ServicePiece>();
        }

        /// <summary>
        /// Constructor MEF uses; it chains to the parameterless one so Services holds an empty list
        /// until the import replaces it.
        /// </summary>
        [ImportingConstructor]
        public ServiceHost(EnrollmentData enrollmentData, ILogger logger) :
            this()
        {
            _enrollmentData = enrollmentData;
            _logger = logger;
        }

        /// <summary>
        /// AllowDefault lets composition succeed without a logger export, leaving Log null; _logger
        /// from the constructor is a separate reference.
        /// </summary>
        [Import(AllowDefault = true)]
        public ILogger Log { get; set; }

        /// <summary>
        /// Filled with every ServicePiece export; the order of this sequence is the order in which
        /// the other pieces are started, stopped and shut down.
        /// </summary>
        [ImportMany]
        public IEnumerable<ServicePiece> Services { get; set; }

        [Import(AllowRecomposition=true)]
        public IWmiProviderHost WmiProviderHost { get; set; }

        public void Start()
        {
            // Runs before the providers are registered, so utilities are reinstalled before WMI is
            // used.
            HandleOSUpgrade();//Load MOFs if OS was upgraded
            
            WmiProviderHost.Register();

            Log.Verbose("Starting Service...");
            Log.Verbose(PlatformFeatureManager.Instance.ToString());

            //Get the service manager from the enumeration
            ServicePiece serviceManagerPiece = Services.First(piece => piece is ServiceManager);
            // First throws InvalidOperationException when no ServiceManager piece was composed;
            // that leaves Start, and StartThread in ServiceHostImpl logs it and exits the process.
            serviceManagerPiece.Start();
            _serviceManager = serviceManagerPiece as ServiceManager;


            // Started before the loop so it runs in parallel with the other pieces; the loop skips
            // it and the ServiceManager, which are already under way.
            Thread threadSoftwareMonitor = StartSwServicePiece();

            foreach (ServicePiece servicePiece in Services)
            {
                try
                {
                    Log.Verbose("Starting: " + servicePiece);

                    if (servicePiece is ServiceManager)
                        continue;

                    if (servicePiece is SoftwareMonitor.Service.SotwareMonitorServicePiece)
                        continue;

                    // A piece that throws is logged and the remaining pieces are still started.
                    servicePiece.Start();
                }
                catch (Exception ex)
                {
                    this.Log.SupportInfo(MessagesId.ServiceHostStartError);
                    Log.Error(ex);
                }
            }

            // Wait until the software monitor is initialized before the service is set ready (SetServiceReady(true)),
            // so the installed sw components are reported (at least at the first time)
            threadSoftwareMonitor.Join();

            // Ready is signalled only after every other piece's Start has returned or failed and
            // the software monitor thread has ended.
            if (_serviceManager != null)
                _serviceManager.SetServiceReady(true);

            // Closes the upgrade check opened by BootstrapperService.InitializeContainer.
            ServiceManager.EndCheckUpgrade();
        }

        /// <summary>
        /// Starts the software monitor piece on a new thread and records it in _startupThreads so
        /// Stop can abort it. The thread is returned so Start can join it. Its exceptions are
        /// logged at verbose level only.
        /// </summary>
        private Thread StartSwServicePiece()
        {
            ServicePiece softwareMonitorPiece = Services.First(piece => piece is SoftwareMonitor.Service.SotwareMonitorServicePiece);
            Thread threadSoftwareMonitor = new Thread(() =>
                    {
                        try
                        {
                            softwareMonitorPiece.Start();
                        }
                        catch (Exception ex)
                        {
                            Log.Verbose(ex);
                        }
                    });
            _startupThreads.Add(threadSoftwareMonitor);
            threadSoftwareMonitor.Start();

            return threadSoftwareMonitor;
        }   

        public void Stop()
        {
            Log.Verbose("Stop message accepted");

            foreach (Thread thread in _startupThreads)
            {
                // Abort and then Join: each startup thread has ended before WMI is unregistered
                // and pieces are stopped.
                thread.Abort();
                thread.Join();
            }

            try
            {
                WmiProviderHost.Unregister();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            // Unlike Start, the ServiceManager and the software monitor get no special place;
            // every piece is stopped in Services order.
            foreach (ServicePiece servicePiece in Services)
            {
                Log.Verbose("Stopping: " + servicePiece);
                try
                {
                    servicePiece.Stop();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                Log.Verbose("Stopped: " + servicePiece);
            }

            try
            {
                Log.Verbose("Saving Data");
                // Saved last, after every piece has been stopped.
                _serviceData.Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            Log.Verbose("Stop operations completed");
        }

        /// <summary>
        /// Delivers the event to all pieces at once, one thread per piece, and waits for every
        /// thread to end. The result is always true, whatever the pieces do.
        /// </summary>
        public bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.Verbose("sh power event:" + powerStatus);
            List<Thread>  powerEventThreads = new List<Thread>();
            foreach (ServicePiece servicePiece in Services)
            {
                try
                {
                    // Copied to a local so each thread's lambda captures its own piece rather than
                    // the shared loop variable.
                    ServicePiece service = servicePiece;
                    // A piece that throws is logged on its own thread, and the others still get the event.
                    Thread powerEventThread = new Thread(() =>
                        {
                            try
                            {
                                service.OnPowerEvent(powerStatus);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex);
                            }
                        });
                    powerEventThreads.Add(powerEventThread);
                    powerEventThread.Start();
                }
                catch (Exception exc)
                {
                    Log.Error(exc);
                }
            }
            foreach (Thread thread in powerEventThreads)
            {
                thread.Join();
            }
            return true;
        }

        /// <summary>
        /// Calls Shutdown on each piece in Services order; a failing piece doesn't keep the rest
        /// from being called.
        /// </summary>
        public void Shutdown()
        {
            foreach (ServicePiece servicePiece in Services)
            {
                try
                {
                    servicePiece.Shutdown();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Decides whether the OS was upgraded since the last start; a stored Version.None means a
        /// first run, which counts as no upgrade. A stored version lower than
        /// WindowsVersion.Version sets IsOSUpgraded and reinstalls utilities, while an equal one
        /// only logs. Either way the current version is stored afterwards.
        /// </summary>
        private void HandleOSUpgrade()
        {
            try
            {
                Version preOsVer = _enrollmentData.OperatingSystemVersionData;
                bool isNotFirstRun = preOsVer != Version.None;
                bool isPreVersionDiffFromCurrent = isNotFirstRun && preOsVer < WindowsVersion.Version;
                if (isPreVersionDiffFromCurrent)
                {
                    WindowsVersion.IsOSUpgraded = true;
                    _logger.SupportInfo("Upgrade to newer OS version");
                    SBA_InstallerHelper.ReinstallUtils();
                }
                else
                {
                    WindowsVersion.IsOSUpgraded = false;
                    _logger.SupportInfo(String.Format("There was no upgrade, don't do installUtils again. previous version was: {0}. New version is: {1}",preOsVer,WindowsVersion.Version));
                }
                UpdateWindowsVersion();
            }
            catch (Exception ex)
            {
                // Any failure here, including in UpdateWindowsVersion's assignment, is logged and
                // Start carries on.
                if (_logger != null) _logger.SupportInfo(ex, "failed to upgrade wmi");
            }
        }

        /// <summary>
        /// Records the current OS version in the enrollment data and saves the service data, so the
        /// next start compares against it; a failed save is logged.
        /// </summary>
        private void UpdateWindowsVersion()
        {
            _enrollmentData.OperatingSystemVersionData = WindowsVersion.Version;
            try
            {
                _serviceData.Save();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, SupportInfo.SavingServiceDataFails);
            }
        }
    }
}
