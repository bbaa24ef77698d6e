/*
 * Installer that the install tools find through RunInstaller(true). It registers the service to
 * run as LocalSystem with manual start and a dependency on Winmgmt, plus LMS on one platform. It
 * then runs four nested installers for the logger, WMI utilities and MOFs, folder ACL removal on
 * uninstall, and a service DACL set by an external tool. After the service is registered, its
 * account privileges are adjusted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Intel.SBA.Utils;
using Intel.SBA.Common;
using Configuration = Intel.SBA.Common.Configuration;


namespace Intel.SBA.WindowsService
{
    ///<summary>
    ///WindowsServiceInstaller
    ///</summary>
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        private readonly LoggerInstaller _loggerInstaller1;
        private readonly WmiInstaller _wmiInstaller1;
        private readonly AclInstaller _aclInstaller1;
        private readonly DaclInstaller _daclInstaller1;
        private IContainer components;

        /// <summary>
        /// Uninstall only: clears ACLs on the data, log and GUI data folders; a failure is printed
        /// to the console and rethrown so the uninstall fails.
        /// </summary>
        private class AclInstaller : Installer
        {
            public override void Uninstall(System.Collections.IDictionary savedState)
            {
                try
                {
                    Console.WriteLine(">>> Removing ACLs");
                    FileSystemAccessControl.ClearFolderAcls(Configuration.GlobalApplicationInfo.ApplicationDataPath);
                    FileSystemAccessControl.ClearFolderAcls(SbaLogger.LogFilePath);
                    FileSystemAccessControl.ClearFolderAcls(Configuration.GlobalApplicationInfo.ApplicationGuiDataPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
        }

        private class DaclInstaller : Installer
        {
            public override void Install(System.Collections.IDictionary stateSaver)
            {
                base.Install(stateSaver);
                try
                {
                    Console.WriteLine(">>> Setting service DACL.");
                    // Runs the DACL tool with the arguments dacl "<service name>"; the quotes keep
                    // a name with spaces as one argument.
                    SBA_InstallerHelper.StartProcess(SBA_InstallerHelper.ServiceDaclToolFilePath, "dacl \"" + SbaServiceController.ServiceName + "\"");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Installs the utilities and then the MOFs, printing and rethrowing any failure; uninstall
        /// and rollback both delete the WMI namespace.
        /// </summary>
        private class WmiInstaller : Installer
        {
            public override void Install(System.Collections.IDictionary stateSaver)
            {
                base.Install(stateSaver);

                try
                {
                    SBA_InstallerHelper.InstallUtils();
                    //Create WMI Namespace and Install the SBA Mofs
                    SBA_InstallerHelper.InstallMofs();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }

            public override void Uninstall(System.Collections.IDictionary savedState)
            {
                base.Uninstall(savedState);
                SBA_InstallerHelper.DeleteSbaWmiNamespace();
            }

            public override void Rollback(System.Collections.IDictionary savedState)
            {
                base.Rollback(savedState);
                SBA_InstallerHelper.DeleteSbaWmiNamespace();
            }
        }

        /// <summary>
        /// InitializeComponent adds the process and service installers first and the four nested
        /// installers follow, so on install the service is registered before the WMI, ACL and DACL
        /// steps run.
        /// </summary>
        public WindowsServiceInstaller()
        {
            this._loggerInstaller1 = new LoggerInstaller();
            this._wmiInstaller1 = new WmiInstaller();
            this._aclInstaller1 = new AclInstaller();
            this._daclInstaller1 = new DaclInstaller();
            // This call is required by the Designer.
            InitializeComponent();

            //Add our installers!!!
            this.Installers.AddRange(new Installer[] { _loggerInstaller1, _wmiInstaller1, _aclInstaller1, _daclInstaller1 });
            // Set after InitializeComponent, because serviceInstaller1 is created there.
            this.serviceInstaller1.Description = LocalizedMessages.GetMessage(MessagesId.ServiceDescription);
        }

        /// <summary>
        /// Runs once the service is registered: opens a controller by the installed name and sets
        /// the account privileges.
        /// </summary>
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            using (System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController(serviceInstaller1.ServiceName))
            {
                ServiceHelper.SetAccountPrivliges(service);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Both are created and configured in InitializeComponent.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Initializes ServiceInstaller.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "Intel(R) Small Business Advantage";
            this.serviceInstaller1.ServiceName = Intel.SBA.Common.SbaServiceController.ServiceName;
            if (PlatformFeatureManager.Instance.MyPlatform == Platform.Capella)
            {
                this.serviceInstaller1.ServicesDependedOn = new string[] { "LMS", "Winmgmt" };
            }
            else
            {
                this.serviceInstaller1.ServicesDependedOn = new string[] { "Winmgmt" };
            }
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Manual;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);

            // 
            // Installers
            // 
            this.Installers.AddRange(new Installer[] {   serviceProcessInstaller1,
                                                        serviceInstaller1});
        }

        #endregion

    }
}
