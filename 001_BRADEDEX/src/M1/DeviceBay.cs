/*
 * Keeps a live list of the devices of one interface class GUID and tells its subscriber when any
 * of them changes. A DeviceSearcher polls in the background and reports new device nodes. For each
 * one the bay builds a typed node with a USB commander, records its instance ID and attaches it.
 * Node events are static and shared by every node, so the bay forwards only those whose instance
 * ID it holds. Removal comes through WndProc: once RegisterForDeviceNotification ties a form's
 * window handle to the class GUID, WM_DEVICECHANGE remove-complete messages detach and drop the
 * matching device.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Reflection;

using BRADEDEX.WinUSB; 

namespace BRADEDEX.M1 
{
    /// <summary>
    /// T is built through a public static CreateDeviceNode(string, string, USBCommander) method
    /// looked up on T by reflection, so T must expose one.
    /// </summary>
    public sealed class DeviceBay<T> 
        where T : DeviceNode
    {
        public delegate void DeviceBayDeviceNodeChangedHandler(DeviceNode changedNode, EventArgs e);
        public event DeviceBayDeviceNodeChangedHandler DeviceNodeChanged; 

        public string SearchersClassGUID { get { return deviceSearcher.ClassGUID; } }
        public List<T> AllDevices { get; private set; }

        private Form formForDeviceNotification;
        private DeviceManagement myDeviceManagement;

        /// <summary>
        /// Instance IDs of devices this bay has taken. The same list object is handed to the
        /// searcher, which reads it to skip known devices, so every access here is under a lock on
        /// the list.
        /// </summary>
        private List<string> AllInstanceIDs;
        private DeviceSearcher deviceSearcher;

        public DeviceBay(string SearcherClassGUID)
        {
            if (typeof(DeviceNode).IsAssignableFrom(typeof(T)) == false ) 
                throw new Exception("Only Classes derived from 'DeviceNode' allowed!");

            myDeviceManagement = new DeviceManagement();

            AllInstanceIDs = new List<string>();
            AllDevices = new List<T>();

            // The searcher is created idle; nothing is reported until StartSearching.
            deviceSearcher = new DeviceSearcher(SearcherClassGUID, ref AllInstanceIDs);
            deviceSearcher.NewDeviceNodeFound += new DeviceSearcher.DeviceNodeFoundEventHandler(deviceSearcher_NewDeviceNodeFound);

            // These events are static, so the bay hears attach, change and detach of every
            // DeviceNode in the process and filters them in the handler.
            DeviceNode.DeviceNodeAttached += new DeviceNode.DeviceNodeChangedHandler(DeviceNode_DeviceNodeChanged);
            DeviceNode.DeviceNodeChanged += new DeviceNode.DeviceNodeChangedHandler(DeviceNode_DeviceNodeChanged);
            DeviceNode.DeviceNodeDetached += new DeviceNode.DeviceNodeChangedHandler(DeviceNode_DeviceNodeChanged);
        }

        /// <summary>
        /// Forwards with null EventArgs, and only for nodes whose instance ID this bay has
        /// recorded.
        /// </summary>
        private void DeviceNode_DeviceNodeChanged(DeviceNode sender, EventArgs e)
        {
            // if it has changed and belongs to ME fire an event:
            lock (AllInstanceIDs)
            if (AllInstanceIDs.Contains(sender.InstanceID))
                if (DeviceNodeChanged!=null) 
                    DeviceNodeChanged(sender, null);
        }

        /// <summary>
        /// Raised from the searcher's BackgroundWorker, so the lists and the attach events are
        /// touched off the UI thread; the lists are changed under their own locks.
        /// </summary>
        private void deviceSearcher_NewDeviceNodeFound(object sender, EventArgs e, DeviceNode devNode, string devNodeDevicePathName)
        {
            // Ignores reports from any searcher other than this bay's own.
            if (sender is DeviceSearcher && sender == deviceSearcher)
            {
                // The ID is recorded before AttachDeviceNode, so the DeviceNodeAttached event
                // raised there already passes the instance-ID filter and reaches DeviceNodeChanged
                // subscribers.
                lock (AllInstanceIDs)
                    AllInstanceIDs.Add(devNode.InstanceID);

                var Commander = USBCommander.CreateUSBCommander(devNodeDevicePathName);
                // Invokes T's static CreateDeviceNode by reflection with the instance ID, friendly
                // name and commander, and casts the result to T.
                T createdNode = (T)typeof(T).GetMethod("CreateDeviceNode").Invoke(null, new object[] {
                        devNode.InstanceID, devNode.FriendlyName, Commander});

                lock (AllDevices)
                    AllDevices.Add(createdNode);
                createdNode.AttachDeviceNode();
            }
        }

        public void StartSearching() { deviceSearcher.StartSearching(); }
        public void StopSearching() { deviceSearcher.StopSearching(); }

        public void WndProc(ref Message m)
        {
            if (m.Msg == DeviceManagement.WM_DEVICECHANGE)
            {
                try
                {
                    // Only remove-complete notifications are handled; new devices are left to the
                    // polling searcher.
                    if (m.WParam.ToInt32() == DeviceManagement.DBT_DEVICEREMOVECOMPLETE)
                    {
                        lock (AllDevices)
                        foreach (T dev in AllDevices)
                        {
                            // Devices are matched by DevicePathName, which is an empty string for
                            // a node without a commander.
                            if (DeviceManagement.DeviceNameMatch(m, dev.DevicePathName))
                            {
                                dev.DetachDeviceNode();
                                AllDevices.Remove(dev);
                                lock (AllInstanceIDs)
                                    AllInstanceIDs.Remove(dev.InstanceID);
                                // Only the first match is removed. Returning at once keeps the
                                // foreach from going on over the list it just changed.
                                return;
                            }
                        }
                    }
                }
                catch (Exception exc)
                { throw exc; }
            }
        }

        /// <summary>
        /// Only one form handle is registered at a time; a previous registration is undone first.
        /// Returns the result of the device management registration.
        /// </summary>
        public bool RegisterForDeviceNotification(Form owner) 
        {
            // stop receiving notification if already registered for other form:
            if (formForDeviceNotification != null)
                UnregisterForDeviceNotification();
            // start receiving notification for new owner:
            formForDeviceNotification = owner;
            return myDeviceManagement.RegisterForDeviceNotifications(formForDeviceNotification.Handle, new Guid(deviceSearcher.ClassGUID));
        }
        public void UnregisterForDeviceNotification()
        {
            if (formForDeviceNotification != null)
            {
                // stop recieving notification:
                myDeviceManagement.StopReceivingDeviceNotifications(formForDeviceNotification.Handle);
                // remove form fom list:
                formForDeviceNotification = null;
            }
        }
    }
}
