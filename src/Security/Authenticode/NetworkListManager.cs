/*
 * Decides whether the internet is reachable by resolving a fixed host name, checking its first
 * address against an expected one, then fetching a fixed page and comparing its text, and caches
 * the answer for sixty seconds. Cache fields are read without a lock but written under SyncCache,
 * and every probe runs inside that lock, so at most one probe is in flight.
 */
namespace Intel.SBA.Security.Authenticode
{
    using System;
    using System.IO;
    using System.Net;

    internal class NetworkListManager
    {
        private const string MsftDns = "dns.msftncsi.com";
        private const string MsftIp = "131.107.255.255";
        private const string MsftFile = "http://www.msftncsi.com/ncsi.txt";
        private const string MsftContents = "Microsoft NCSI";
        private const int ValidIntervalSeconds = 60;
        private static volatile NetworkListManager _instance = null;
        private static readonly object SyncObject = new object();
        private static readonly object SyncCache = new object();
        private bool _lastResult;
        private bool _dnsTimedOut;
        /// <summary>
        /// MinValue puts the first read outside the cache window, so it probes.
        /// </summary>
        private DateTime _lastChecked = DateTime.MinValue;

        private NetworkListManager()
        {

        }

        private delegate System.Net.IPHostEntry GetHostEntryHandler(string hostNameOrAddress);

        public static NetworkListManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new NetworkListManager();
                        }
                    }
                }

                return _instance;
            }
        }

        public bool IsConnectedToInternet
        {
            get
            {
                // Fast path without the lock: after a DNS timeout, or within sixty seconds of the
                // last probe's start, the stored result is returned; a probe started at t=0 s
                // serves its answer until t=60 s.
                if (this._dnsTimedOut || DateTime.Now < this._lastChecked.AddSeconds(ValidIntervalSeconds))
                {
                    return this._lastResult;
                }

                try
                {
                    lock (SyncCache)
                    {
                        // Rechecked under the lock so threads that waited while another probed
                        // reuse its result instead of probing again.
                        if (this._dnsTimedOut || DateTime.Now < this._lastChecked.AddSeconds(ValidIntervalSeconds))
                        {
                            return this._lastResult;
                        }

                        // Stamped before probing, so a slow or failing probe still starts the
                        // sixty-second window.
                        this._lastChecked = DateTime.Now;

                        IPHostEntry hostEntry = GetHostEntryAsync(MsftDns);
                        if (hostEntry == null)
                        {
                            // A null entry means the lookup took over five seconds; setting
                            // _dnsTimedOut makes every later read return false without probing
                            // again.
                            this._dnsTimedOut = true;
                            this._lastResult = false;
                            return this._lastResult;
                        }

                        // Check whether the address resolved is what is expected
                        if (hostEntry.AddressList == null || hostEntry.AddressList.Length == 0)
                        {
                            this._lastResult = false;
                            return this._lastResult;
                        }

                        // Only the first resolved address is compared, as text.
                        if (!hostEntry.AddressList[0].ToString().Equals(MsftIp))
                        {
                            this._lastResult = false;
                            return this._lastResult;
                        }

                        HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(MsftFile);
                        webRequest.Timeout = 10000; // 10 sec timeout
                        HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();

                        // First check the status code of the request
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            this._lastResult = false;
                        }
                        else
                        {
                            // If the status code is Ok, check the contents of the returned page
                            using (var sr = new StreamReader(response.GetResponseStream()))
                            {
                                this._lastResult = sr.ReadToEnd().Equals(MsftContents, System.StringComparison.InvariantCulture);
                            }
                        }

                        return this._lastResult;
                    }
                }
                catch (Exception)
                {
                    // Exceptions from the request or read land here; the false result is stored
                    // under the probe lock, and _lastChecked keeps the value set at the probe's
                    // start, so the failure is cached for the window.
                    lock (SyncCache)
                    {
                        this._lastResult = false;
                        return this._lastResult;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the resolved entry, null when resolution takes over five seconds, or an empty
        /// IPHostEntry when EndInvoke throws after completion, which the caller rejects for having
        /// no addresses.
        /// </summary>
        private static IPHostEntry GetHostEntryAsync(string hostNameOrAddress)
        {
            IAsyncResult result = null;
            try
            {
                var asyncDelegate = new GetHostEntryHandler(Dns.GetHostEntry);
                result = asyncDelegate.BeginInvoke(hostNameOrAddress, null, null);

                // Blocks this thread at most five seconds while Dns.GetHostEntry runs on a
                // thread-pool thread through BeginInvoke.
                if (result.AsyncWaitHandle.WaitOne(5000 /*DnsResponseTimeoutMs*/, false /*exitContext*/))
                {
                    if (result.AsyncWaitHandle != null)
                    {
                        result.AsyncWaitHandle.Close();
                    }
                    return asyncDelegate.EndInvoke(result);
                }

                return null;
            }
            catch (Exception)
            {
                try
                {
                    if (result != null && result.AsyncWaitHandle != null && result.IsCompleted)
                    {
                        result.AsyncWaitHandle.Close();
                        return new IPHostEntry();
                    }
                }
                catch (Exception)
                {
                    return null;
                }
                return null;
            }
        }
    }
}
