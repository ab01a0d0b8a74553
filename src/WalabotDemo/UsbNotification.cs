/*
 * Builds a DEV_BROADCAST_DEVICEINTERFACE filter for the USB device interface class. It copies the
 * filter into unmanaged memory and passes it to the Win32 RegisterDeviceNotification, so the given
 * window receives device arrival and removal messages.
 */
using System;
using System.Runtime.InteropServices;

namespace WalabotDemo
{
    // registers a window for the WM_DEVICECHANGE messages of USB devices arriving and leaving
    public static class UsbNotification
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// Tells Windows that the recipient is a window handle rather than a service status handle.
        /// </summary>
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            MainWindow.DEV_BROADCAST_DEVICEINTERFACE filter = new MainWindow.DEV_BROADCAST_DEVICEINTERFACE();
            // Windows reads dbcc_size to learn how large the filter is.
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE;

            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            Marshal.StructureToPtr(filter, buffer, false);
            RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(buffer);
        }
    }
}
