/*
 * Polls SetupAPI once a second on a BackgroundWorker for present device interfaces of one class
 * GUID, and reports each device whose instance ID is not in a lookup list shared with its owner.
 * For each new interface it reads the device path and device instance, gets the instance ID and
 * builds a DeviceNode. It then climbs the configuration-manager parent chain, linking ancestor
 * nodes until it meets one whose registry description contains "PCI" or one already linked into a
 * tree. NewDeviceNodeFound then carries the leaf node and device path to the owner on the worker
 * thread. The list is only read here, so a device is reported again on each pass until its ID is
 * added there.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;

using BRADEDEX.WinUSB;

namespace BRADEDEX.M1
{
    internal class DeviceSearcher
    {
        public delegate void DeviceNodeFoundEventHandler(object sender, EventArgs e, DeviceNode devNode, string devNodeDevicePathName);
        public event DeviceNodeFoundEventHandler NewDeviceNodeFound;

        public string ClassGUID { get; private set; }

        /// <summary>
        /// Same list object as the owner's; it is locked on itself while read.
        /// </summary>
        private List<string> InstanceIDLookuptable;

        BackgroundWorker bgw;
        /// <summary>
        /// ref only affects how the argument is passed. The field keeps the list reference, so
        /// later changes made by the owner are seen here.
        /// </summary>
        public DeviceSearcher(string ClassGUID, ref List<string> InstanceIDLookuptable)
        {
            this.ClassGUID = ClassGUID;
            this.InstanceIDLookuptable = InstanceIDLookuptable;

            bgw = new BackgroundWorker();
            bgw.DoWork += new DoWorkEventHandler(bgw_SearchDevices);
            bgw.WorkerSupportsCancellation = true;
        }

        private void bgw_SearchDevices(object sender, DoWorkEventArgs e)
        {
            // The GUID string is parsed on the worker thread at the start of the run, so a
            // malformed one throws there.
            Guid guid = new Guid(ClassGUID);
            IntPtr hDevInfo = IntPtr.Zero;
            IntPtr pDevData = IntPtr.Zero;
            IntPtr pDeviceInterfaceDetailData = IntPtr.Zero;
            IntPtr dtRoot = IntPtr.Zero;
            int index;
            bool lastDevice = false;
            int lenDeviceDetail = 0;
            SP_DEVICE_INTERFACE_DATA DeviceInterfaceData;
            DeviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();

            // Look until the background worker wants to cancle:
            do
            {
                try
                {
                    // A fresh device information set is taken each pass so that devices present
                    // now are seen; the finally block destroys it.
                    hDevInfo = SetupDiGetClassDevs(ref guid,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        DIGCF_PRESENT | DIGCF_ALLCLASSES | DIGCF_DEVICEINTERFACE);
                    index = 0;
                    // cbSize must hold the managed struct size before enumeration.
                    DeviceInterfaceData.cbSize = Marshal.SizeOf(DeviceInterfaceData);
                    do
                    {
                        // Enumeration ends at the first index for which no interface is returned.
                        if (false == SetupDiEnumDeviceInterfaces(hDevInfo,
                            IntPtr.Zero,
                            ref guid,
                            index,
                            ref DeviceInterfaceData))
                        {
                            lastDevice = true;
                        }
                        else
                        {
                            // the number of bytes needed on DeviceInterfaceDetailData:
                            SetupDiGetDeviceInterfaceDetail(hDevInfo,
                                ref DeviceInterfaceData,
                                IntPtr.Zero, 0, ref lenDeviceDetail, IntPtr.Zero);

                            // set up output structures:
                            pDeviceInterfaceDetailData = Marshal.AllocHGlobal(lenDeviceDetail);
                            // The detail structure's cbSize is its fixed header size, not the
                            // buffer size: 4 plus one character on 32-bit, and 8 on 64-bit, where
                            // alignment pads it.
                            Marshal.WriteInt32(pDeviceInterfaceDetailData, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                            // The device info data is requested as well, for its DevInst handle.
                            pDevData = Marshal.AllocHGlobal(Marshal.SizeOf(new SP_DEVINFO_DATA()));
                            Marshal.WriteInt32(pDevData, Marshal.SizeOf(new SP_DEVINFO_DATA()));

                            SetupDiGetDeviceInterfaceDetail(hDevInfo,
                                ref DeviceInterfaceData,
                                pDeviceInterfaceDetailData, lenDeviceDetail, ref lenDeviceDetail, pDevData);

                            SP_DEVINFO_DATA devdata = (SP_DEVINFO_DATA)Marshal.PtrToStructure(
                                pDevData, typeof(SP_DEVINFO_DATA));
                            Marshal.FreeHGlobal(pDevData);
                            pDevData = IntPtr.Zero;
                            
                            // The path string starts right after the 4-byte cbSize field.
                            string strDevicePath = Marshal.PtrToStringAuto(new IntPtr(pDeviceInterfaceDetailData.ToInt64() + 4));
                            Marshal.FreeHGlobal(pDeviceInterfaceDetailData);
                            pDeviceInterfaceDetailData = IntPtr.Zero;

                            // lenDeviceDetail, the byte size just reported for the detail data, is
                            // reused as the character length of the ID buffer.
                            string InstanceID = GetInstanceID(new IntPtr(devdata.DevInst), lenDeviceDetail);

                            // The bay removes IDs from the UI thread under the list's lock.
                            bool known;
                            lock (InstanceIDLookuptable)
                                known = InstanceIDLookuptable.Contains(InstanceID);
                            // Known devices are skipped silently on every pass; only unknown ones
                            // build nodes and are reported.
                            if (!known)
                            {
                                // add device to DeviceTree:
                                string NodeName = GetFriendlyName(InstanceID);

                                // root is the leaf device itself, where the upward walk starts.
                                DeviceNode root = DeviceNode.CreateDeviceNode(InstanceID, NodeName);
                                DeviceNode CurrNode = root;

                                IntPtr currentdev = new IntPtr(devdata.DevInst);
                                IntPtr parentdev = IntPtr.Zero;

                                bool nodeIsBusy = false;
                                do
                                {
                                    // A nonzero return means there is no parent, which ends the
                                    // walk at the top of the device tree.
                                    if (CM_Get_Parent(out parentdev, (uint)(int)currentdev, 0) != 0)
                                        break;
                                    currentdev = parentdev;

                                    // CM_Get_Device_ID takes the buffer length in characters.
                                    dtRoot = Marshal.AllocHGlobal(lenDeviceDetail * Marshal.SystemDefaultCharSize);
                                    CM_Get_Device_ID(parentdev, dtRoot, lenDeviceDetail, 0);
                                    InstanceID = Marshal.PtrToStringAuto(dtRoot);
                                    Marshal.FreeHGlobal(dtRoot);
                                    dtRoot = IntPtr.Zero;

                                    NodeName = GetFriendlyName(InstanceID);
                                    // The walk stops at the first ancestor whose description
                                    // contains "PCI", and that ancestor gets no node. An ancestor
                                    // with no registry description has an empty name and is still
                                    // added.
                                    if (!NodeName.Contains("PCI")) 
                                    {
                                        DeviceNode tempRoot = DeviceNode.CreateDeviceNode(InstanceID, NodeName);
                                        CurrNode.AttachToParent(tempRoot);
                                        CurrNode = tempRoot;

                                        // An ancestor that already has a parent was linked by an
                                        // earlier discovery, so the chain above it exists and the
                                        // walk stops.
                                        if (CurrNode.Parent != null)
                                            nodeIsBusy = true;
                                    }
                                }
                                while ((!NodeName.Contains("PCI")) && (!nodeIsBusy));
                                
                                // Raised synchronously on the worker thread, so the owner's
                                // handler runs before enumeration goes on. Cancellation is checked
                                // right after each report, and returning there still runs the
                                // finally block that frees this pass's buffers and device info
                                // set.
                                if (NewDeviceNodeFound != null) 
                                    NewDeviceNodeFound(this, null, root, strDevicePath);

                                // check if background working wants to cancle:
                                if (bgw.CancellationPending)
                                    return;
                            }
                        }

                        index = index + 1;
                    }
                    while (!lastDevice);

                    // Reset so the next pass enumerates again; index is reset at the start of each
                    // pass.
                    lastDevice = false;
                }
                catch (Exception exc)
                {
                    // An exception ends DoWork, and the BackgroundWorker then reports it as the
                    // error of the run.
                    throw exc;
                }
                finally
                {
                    // Buffers are set to zero after each normal free, so this block frees only
                    // what an exception left behind.
                    if (pDeviceInterfaceDetailData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pDeviceInterfaceDetailData);
                        pDeviceInterfaceDetailData = IntPtr.Zero;
                    }

                    if (hDevInfo != IntPtr.Zero)
                        SetupDiDestroyDeviceInfoList(hDevInfo);

                    if (dtRoot != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(dtRoot);
                        dtRoot = IntPtr.Zero;
                    }

                    if (pDevData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pDevData);
                        pDevData = IntPtr.Zero;
                    }
                }

                // One-second pause between passes; cancellation is checked again after it.
                Thread.Sleep(1000);
            }
            while (!bgw.CancellationPending);

            Console.WriteLine("bgw is finishing his work");
        }

        private static string GetFriendlyName(string instanceID)
        {
            string FriendlyName = string.Empty;
            string key = "SYSTEM\\CurrentControlSet\\Enum\\" + instanceID;
            RegistryKey rkey = Registry.LocalMachine.OpenSubKey(key);
            if (rkey != null)
            {
                object osfname = rkey.GetValue("DeviceDesc");
                if (osfname != null)
                {
                    FriendlyName = osfname.ToString().Substring(osfname.ToString().LastIndexOf(";") + 1);
                }
                rkey.Close();
            }
            return FriendlyName;
        }

        /// <summary>
        /// bufferSize is a character count; the byte size of the buffer is derived from it.
        /// </summary>
        private static string GetInstanceID(IntPtr devInst, int bufferSize)
        {
            IntPtr dtRoot = Marshal.AllocHGlobal(bufferSize * Marshal.SystemDefaultCharSize);
            CM_Get_Device_ID(devInst, dtRoot, bufferSize, 0);
            string InstanceID = Marshal.PtrToStringAuto(dtRoot);
            Marshal.FreeHGlobal(dtRoot);
            return InstanceID;
        }

        /// <summary>
        /// RunWorkerAsync throws if the worker is still busy, so starting again before the previous
        /// run ends fails.
        /// </summary>
        public void StartSearching() { bgw.RunWorkerAsync(); }
        /// <summary>
        /// Only requests cancellation. The loop notices it after a reported device or at the end of
        /// a pass.
        /// </summary>
        public void StopSearching() { bgw.CancelAsync(); }

        #region DLL imports

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            internal int cbSize;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            internal IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal int cbSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string DevicePath;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SP_DEVINFO_DATA
        {
            internal int cbSize;
            internal Guid ClassGuid;
            internal int DevInst;
            internal IntPtr Reserved;
        }

        [DllImport(@"setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid,
           IntPtr Enumerator, IntPtr hwndParent, int Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(
           IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid,
           Int32 MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        [DllImport(@"setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetail(
           IntPtr DeviceInfoSet,
           ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
           IntPtr DeviceInterfaceDetailData,
           int DeviceInterfaceDetailDataSize,
           ref int RequiredSize,
           IntPtr DeviceInfoData);

        [DllImport(@"setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetail(
           IntPtr hDevInfo,
           ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
           ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData,
           uint deviceInterfaceDetailDataSize,
           out uint requiredSize,
           ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// DIGCF_PRESENT limits the set to devices present now, and DIGCF_DEVICEINTERFACE makes the
        /// GUID an interface class.
        /// </summary>
        private const int DIGCF_PRESENT = 0x00000002;
        private const int DIGCF_ALLCLASSES = 0x00000004;
        private const int DIGCF_DEVICEINTERFACE = 0x00000010;

        [DllImport("setupapi.dll")]
        static extern int CM_Get_Parent(out IntPtr pdnDevInst, uint dnDevInst, int ulFlags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        static extern int CM_Get_Device_ID(IntPtr dnDevInst, IntPtr Buffer, int BufferLen, int ulFlags);

        #endregion
    }
}
