/*
 * Exposes one lazily created shared instance that answers whether the internet is reachable,
 * treating any exception as no.
 */
namespace Intel.SBA.Security.Authenticode
{
    using System;
    using System.Net.NetworkInformation;

    public sealed class NetworkAccessibility
    {
        private NetworkAccessibility()
        {
        }

        private static volatile NetworkAccessibility _instance = null;
        private static readonly object SyncObject = new object();

        public static NetworkAccessibility Instance
        {
            get
            {
                // The volatile field lets this unlocked read see a fully built instance, and the
                // second check under the lock keeps two threads from both creating one.
                if (_instance == null)
                {
                    lock (SyncObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new NetworkAccessibility();
                        }
                    }
                }

                return _instance;
            }
        }

        public bool IsInternetAvailable()
        {
            try
            {
                // A cheap local test that skips the slower network probe when no interface is up.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }

                return NetworkListManager.Instance.IsConnectedToInternet;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
