/*
 * Holds a service handle together with that service's name.
 */
using System;

namespace Intel.SBA.WindowsService
{
    class WindowsServiceImplInfo
    {
        public IntPtr ServiceHandle { get; set; }

        public string ServiceName { get; set; }
    }
}
