/*
 * The ServiceBase the service control manager talks to. It forwards start, stop, shutdown,
 * pre-shutdown and power events to the imported IServiceHost. Starting runs on its own thread, and
 * a start failure ends the process.
 */
using System;
using System.ComponentModel.Composition;
using System.ServiceProcess;
using System.ComponentModel;
using System.Threading;
using Intel.SBA.Utils;
using System.Diagnostics;
using System.Reflection;

namespace Intel.SBA.WindowsService
{
    [Export(typeof(ServiceBase))]
    class ServiceHostImpl : ServiceBase
    {
        [Import]
        private ILogger _logger;
        /// <summary>
        /// Win32 SERVICE_ACCEPT_PRESHUTDOWN bit, ORed into ServiceBase's accepted commands by
        /// EnablePreshutdownNotifications.
        /// </summary>
        private const int Service_Accept_Preshutdown = 0x100;   
        /// <summary>
        /// Win32 control code for pre-shutdown; it arrives in OnCustomCommand.
        /// </summary>
        private const int Service_Control_Preshutdown = 0xf;
        private ManualResetEvent _eventTerminate = new ManualResetEvent(false);
        private IContainer components = null;
        
        public ServiceHostImpl()
        {
            InitializeComponent();
        }

        [Import(AllowRecomposition = true)]
        public IServiceHost ServiceHost { get; set; }

        /// <summary>
        /// Starting is moved to a thread so OnStart returns at once and the service control manager
        /// isn't kept waiting while the pieces start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Thread t = new Thread(StartThread) { Name="StartThread" };
            t.Start();
        }

        private void StartThread()
        {
            try
            {
                _logger.LogEventLog(MessagesId.ServiceStart, EventLogEntryType.Information);

                if (this.ServiceHost != null)
                {
                    this.ServiceHost.Start();
                }

                _logger.SupportInfo(MessagesId.ServiceStart);
            }
            catch (Exception ex)
            {
                _logger.Critical(ex, LocalizedMessages.GetUnlocalizedMessage(MessagesId.ServiceHostStartError));
                // A failed start ends the process with code -1 instead of leaving a service
                // running without its pieces.
                Environment.Exit(-1);
            }
        }

        protected override void OnStop()
        {
            _logger.LogEventLog(MessagesId.ServiceStop, EventLogEntryType.Information);
            if (this.ServiceHost != null)
            {
                this.ServiceHost.Stop();
            }
            base.OnStop();
            _logger.SupportInfo(MessagesId.ServiceStop);
        }

        protected override void OnShutdown()
        {
            _logger.Verbose("system is shutting down");
            // Pieces get Shutdown first, then the normal stop path runs through OnStop.
            this.ServiceHost.Shutdown();
            OnStop();
            base.OnShutdown();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            _logger.Verbose("shi power event:" + powerStatus);
            if (this.ServiceHost != null)
            {
                return this.ServiceHost.OnPowerEvent(powerStatus);
            }
            else
            {
                return base.OnPowerEvent(powerStatus);
            }
        }

        /// <summary>
        /// Uses reflection to OR the pre-shutdown flag into ServiceBase's private acceptedCommands
        /// field, so Windows sends pre-shutdown notifications; if the field isn't found, nothing
        /// changes.
        /// </summary>
        private void EnablePreshutdownNotifications()
        {
            try
            {
                FieldInfo backingFieldAcceptedCommands = typeof(ServiceBase).GetField("acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic);
                if (backingFieldAcceptedCommands != null)
                {
                    int valueToSet = ((int)backingFieldAcceptedCommands.GetValue(this)) | Service_Accept_Preshutdown;
                    backingFieldAcceptedCommands.SetValue(this, valueToSet);
                }
            }
            catch //we are on XP or earlier -> we don't need the preshutdown
            {
            }
        }

        protected override void OnCustomCommand(int command)
        {
            // Pre-shutdown: pieces are shut down, then ServiceBase.Stop runs the stop path, which
            // calls OnStop. All other codes go to the base class.
            if (command == Service_Control_Preshutdown)
            {
                _logger.Verbose("SBA received pre-shutdown notification");
                _logger.Verbose("system is shutting down");
                this.ServiceHost.Shutdown();
                Stop();
            }
            else
            {
                base.OnCustomCommand(command);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                // Cleared after closing so a second Dispose skips it.
                if (_eventTerminate != null)
                {
                    _eventTerminate.Close();
                    _eventTerminate = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            // 
            // ServiceHost
            // 
            this.ServiceName = "Intel(R) Small Business Advantage";
            EnablePreshutdownNotifications();
            
        }

    }
}
