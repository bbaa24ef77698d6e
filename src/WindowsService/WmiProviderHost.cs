/*
 * Registers and unregisters every WMI provider found by MEF, logging each provider's failure and
 * continuing with the rest.
 */
using System;
using System.ComponentModel.Composition;
using Intel.SBA.Common.Contracts;
using Intel.SBA.Utils;

namespace Intel.SBA.WindowsService
{
    /// <summary>
    /// Contract used by ServiceHost: Register is called on start, Unregister on stop.
    /// </summary>
    interface IWmiProviderHost
    {
        Lazy<IWmiProvider>[] Providers { get; set; }

        void Register();
        void Unregister();
    }

    [Export(typeof(IWmiProviderHost))]
    class WmiProviderHost : IWmiProviderHost
    {
        [Import(AllowDefault=true)]
        private ILogger _logger;

        /// <summary>
        /// Each provider is created on first access to Value inside the try, so a failing
        /// constructor or import is logged just like a failing Register.
        /// </summary>
        [ImportMany(AllowRecomposition=true)]
        public Lazy<IWmiProvider>[] Providers { get; set; }

        public string Name { get; set; }

        public void Register()
        {
            foreach (var providerLazy in Providers)
            {
                try
                {
                    // A provider that fails is logged, by name once it was created, and the loop
                    // goes on with the others.
                    providerLazy.Value.Register();
                    _logger.Verbose("Registered " + providerLazy.Value.Name);

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, String.Format(SupportInfo.WMIRegisterError, providerLazy.IsValueCreated ? providerLazy.Value.Name : null));
                }
            }
        }

        public void Unregister()
        {
            foreach (var providerLazy in Providers)
            {
                try
                {
                    providerLazy.Value.Unregister();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }
    }
}
