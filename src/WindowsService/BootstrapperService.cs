/*
 * Builds the MEF container for the service process and prepares what its parts need before
 * composition: the logger, saved service data (converted when an upgrade was detected) and the UI
 * culture. InitializeContainer opens the upgrade check that ServiceHost.Start later closes with
 * EndCheckUpgrade. It then composes the container together with the loaded service data. Most
 * steps are wrapped so that a failure is logged and startup goes on. The container is marked
 * initialized and handed to the WMI adapter even when composition logged a failure.
 */
using System;

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Intel.SBA.Common;
using Intel.SBA.Utils;
using Intel.SBA.ConfigurationData;
using Intel.SBA.ServiceManager.Service;
using Intel.SBA.Common.Contracts;

namespace Intel.SBA.WindowsService
{
    using ServiceManager = Intel.SBA.ServiceManager.Service.ServiceManager;

    internal class BootstrapperService<T> : Bootstrapper<T> where T : class, IRunable
    {
        /// <summary>
        /// Command-line arguments kept for LoadCultureInfo, which scans them for a -lang switch.
        /// </summary>
        private readonly string[] _args;
        private ILogger _logger;

        public BootstrapperService(string[] args)
        {
            _args = args;
        }

        public override void InitializeContainer()
        {
            // Opened here, before any data is loaded; ServiceHost.Start ends it with
            // EndCheckUpgrade once the pieces are running.
            ServiceManager.StartCheckUpgrade();
            var catalog = DefaultCatalog;
            if (catalog == null)
            {
                throw new InvalidOperationException("A catalog must be provided in order to initialize the container.");
            }

            Container = new CompositionContainer(catalog);

            try
            {
                // Resolved first so every later step in this method can log its own failure.
                _logger = Container.GetExportedValue<ILogger>();
                ServiceData serviceData = null;
                try
                {
                    // On failure serviceData stays null, so the culture comes only from the
                    // command line or the en-US default.
                    serviceData = ServiceData.Load();
                    if (ServiceManager.UpgradedFromVersion != null)
                    {
                        ServiceData.ConvertWhenUpgrade(serviceData, ServiceManager.UpgradedFromVersion);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LoggingLevel.Critical, ex, SupportInfo.LoadServiceDataFails);
                }

                try
                {
                    // With no service data there is no last known culture to pass, so
                    // LoadCultureInfo relies on -lang or its default.
                    LoadCultureInfo(_args, serviceData == null ? null : serviceData.EnrollmentData.LastKnownCulture);
                }
                catch (Exception ex)
                {
                    if (_logger != null) _logger.SupportInfo(ex, SupportInfo.LoadCultureFails);
                }
                if (_logger != null)
                {
                    try
                    {
                        _logger.Init(LocalizedMessages.GetMessage(NonLocalizedMessagesId.NonlocalizedLoggerInit));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex);
                    }
                }
                // Adds the loaded service data to the container as an existing part, then
                // satisfies imports across the catalog.
                AttributedModelServices.ComposeParts(Container, serviceData);
            }
            catch (Exception ex)
            {
                if (_logger != null) _logger.Log(LoggingLevel.Critical, ex, SupportInfo.CompositionFails);
            }

         
            // Set outside the try, so the container counts as initialized even when composition
            // logged a failure.
            IsContainerInitialized = true;
            MefWmiAdapter.Initialize(Container);
        }

        /// <summary>
        /// Picks the UI culture: the value after the last -lang switch wins over lastKnownCulture,
        /// and en-US is used when both are missing. Example: args { "-lang", "fr-FR" } with
        /// lastKnownCulture "de-DE" gives fr-FR; a trailing -lang with no value after it is
        /// ignored.
        /// </summary>
        private void LoadCultureInfo(string[] args, String lastKnownCulture)
        {
            string specifiedCulture = lastKnownCulture;

            //in case lang specified in the command line, load it so we'll know what language to use
            for (int i = 0; i < args.Length; i++)
            {
                // Exact, case-sensitive match, so -LANG or /lang is not recognized.
                if (args[i].Equals("-lang"))
                {
                    try
                    {
                        if (args.Length > (i + 1))
                        {
                            specifiedCulture = args[i + 1];
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex);
                    }
                }
            }
            if (String.IsNullOrEmpty(specifiedCulture))
            {
                specifiedCulture = "en-US";
            }
            // Resources for the chosen culture are checked before it is applied; an unknown
            // culture name makes the CultureInfo constructor throw, which InitializeContainer
            // catches and logs.
            Security.Authenticode.SafeCode.TestSafeLocalizationResources(specifiedCulture, null);
            LocalizedMessages.Culture = new System.Globalization.CultureInfo(specifiedCulture);
        }
    }
}
