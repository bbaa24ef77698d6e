/*
 * Win32 values for device-change notifications, power broadcasts and service control codes, plus
 * two GUIDs named for USB and HID, gathered for the interop code in this namespace.
 */
using System;

namespace Intel.SBA.WindowsService.PInvoke
{
    class WinConstants
    {
        public const int SetupApiStructPack = 1;
        public const long INVALID_HANDLE_VALUE = -1L;

        public const Int32 DBT_DEVICEARRIVAL = 0x8000;
        public const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
        public const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        public const Int32 DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
        public const Int32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

        /// <summary>
        /// Guid cannot be a C# const, so these are static fields set once when the class is first
        /// used.
        /// </summary>
        public static Guid UsbGuid = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        public static Guid HidGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
        
        public const Int32 PBT_APMRESUMEAUTOMATIC = 0x0012;

        public const Int32 SERVICE_CONTROL_STOP = 0x00000001;
        public const Int32 SERVICE_CONTROL_SHUTDOWN = 0x00000005;
        public const Int32 SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;
        public const Int32 SERVICE_CONTROL_POWEREVENT = 0x0000000d;
    }
}
