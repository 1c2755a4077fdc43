using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BRADEDEX.WinUSB
{
    /// <summary>
    /// Registers forms for the system's device change messages of one interface class and tells
    /// which device path a message names.
    /// </summary>
    public class DeviceManagement
    {
        public const int WM_DEVICECHANGE = 0x0219;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        // The device path follows dbcc_size, dbcc_devicetype, dbcc_reserved and dbcc_classguid.
        private const int DBCC_NAME_OFFSET = 28;

        // notification handle of each registered form
        private Dictionary<IntPtr, IntPtr> deviceNotificationHandles = new Dictionary<IntPtr, IntPtr>();

        public bool RegisterForDeviceNotifications(IntPtr formHandle, Guid classGuid)
        {
            DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = classGuid;

            IntPtr filterBuffer = Marshal.AllocHGlobal(filter.dbcc_size);
            try
            {
                Marshal.StructureToPtr(filter, filterBuffer, false);

                IntPtr notificationHandle = RegisterDeviceNotification(formHandle, filterBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
                if (notificationHandle == IntPtr.Zero)
                    return false;

                deviceNotificationHandles[formHandle] = notificationHandle;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(filterBuffer);
            }
        }

        public void StopReceivingDeviceNotifications(IntPtr formHandle)
        {
            IntPtr notificationHandle;
            if (deviceNotificationHandles.TryGetValue(formHandle, out notificationHandle))
            {
                UnregisterDeviceNotification(notificationHandle);
                deviceNotificationHandles.Remove(formHandle);
            }
        }

        /// <summary>
        /// True when the device interface that the message's LParam points to has the given path,
        /// ignoring case.
        /// </summary>
        public static bool DeviceNameMatch(Message m, string devicePathName)
        {
            if (m.LParam == IntPtr.Zero)
                return false;

            if (Marshal.ReadInt32(m.LParam, 4) != DBT_DEVTYP_DEVICEINTERFACE)
                return false;

            string deviceName = Marshal.PtrToStringAuto(new IntPtr(m.LParam.ToInt64() + DBCC_NAME_OFFSET));

            return String.Compare(deviceName, devicePathName, true) == 0;
        }

        #region DLL imports

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            internal short dbcc_name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr Handle);

        #endregion
    }
}
