/*
 * Models devices as a tree of nodes keyed by instance ID, with an attach state and process-wide
 * static events for attach, detach and structural change. CreateDeviceNode keeps a static
 * registry, so nodes made through it share one object per instance ID. Attaching a node attaches
 * its ancestors first. Detaching it detaches its children first and then, through DetachChild, any
 * ancestor left without children.
 */
using System;
using System.Collections.Generic;

using BRADEDEX.WinUSB;

namespace BRADEDEX.M1 
{
    public class DeviceNode
    {
        public string FriendlyName { get; protected set; } // form registry
        public DeviceNode Parent { get; protected set; }
        public List<DeviceNode> Children { get; protected set; }
        public string InstanceID { get; protected set; }
        public bool Attached { get; protected set; } // is it currently connected to a PC

        protected USBCommander Commander;
        /// <summary>
        /// Returns an empty string, not null, when no commander is set.
        /// </summary>
        public string DevicePathName { get { if (Commander!=null)  return Commander.DevicePathName; else return ""; } }

        
        public delegate void DeviceNodeChangedHandler(DeviceNode sender, EventArgs e);
        /// <summary>
        /// Static events: a subscriber receives them for every node in the process and must filter
        /// by sender.
        /// </summary>
        public static event DeviceNodeChangedHandler DeviceNodeAttached;
        public static event DeviceNodeChangedHandler DeviceNodeDetached;
        public static event DeviceNodeChangedHandler DeviceNodeChanged;

        protected static List<DeviceNode> allDeviceNodes = new List<DeviceNode>();
        /// <summary>
        /// Looks up the instance ID by exact string comparison. On a hit it only refreshes
        /// FriendlyName and returns the existing node with its tree links and attach state as they
        /// were; otherwise it registers a new, unattached node.
        /// </summary>
        public static DeviceNode CreateDeviceNode(string InstanceID, string FriendlyName, USBCommander commander = null)
        {
            foreach(var node in allDeviceNodes)
                if (InstanceID == node.InstanceID)
                {
                    node.FriendlyName = FriendlyName;
                    return node;
                }

            DeviceNode newDevice = new DeviceNode(InstanceID, FriendlyName);
            allDeviceNodes.Add(newDevice);
            
            return newDevice;
        }

        protected DeviceNode(string InstanceID, string FriendlyName)
        {
            this.InstanceID = InstanceID;
            this.FriendlyName = FriendlyName;

            Children = new List<DeviceNode>();
            Attached = false;
        }


        public virtual void SetUSBCommander(USBCommander commander)
        {
            this.Commander = commander;
        }

        public void AttachDeviceNode()
        {
            // Ancestors are attached first, so their DeviceNodeAttached events fire before this
            // node's.
            if (Parent != null)
                Parent.AttachDeviceNode();

            // The Attached flag makes repeated calls raise the event only once. The Contains check
            // avoids AttachChild's exception for a child that is already listed.
            if (Attached == false)
            {
                Attached = true;
                if (Parent != null)
                    if (!Parent.Children.Contains(this))
                        Parent.AttachChild(this);

                if (DeviceNodeAttached != null)
                    DeviceNodeAttached(this, new EventArgs());
            }
        }

        public void DetachDeviceNode() 
        {
            // Each child's detach removes it from Children through DetachChild, and that is what
            // moves this loop forward.
            while (Children.Count > 0)
                Children[0].DetachDeviceNode();
            
            // The last child's detach may already have detached this node through DetachChild.
            if (Attached)
            {
                Attached = false;
                if (DeviceNodeDetached != null)
                    DeviceNodeDetached(this, new EventArgs());
            }
            
            if (Parent != null)
                Parent.DetachChild(this);
            
            Parent = null;
        }
        protected void DetachChild(DeviceNode Child) 
        {
            if (Child == null) return;
            if (!Children.Remove(Child))
                throw new Exception(String.Format("DeviceNode \"{0}\" is not a child of DeviceNode \"{1}\" and could therfore not be detached.", Child.InstanceID, InstanceID));
            // When the last child goes, this node detaches itself, so emptiness climbs the tree: a
            // hub whose only device is detached is detached too, and then its own parent if that
            // leaves it childless.
            if (Children.Count <= 0)
                DetachDeviceNode();
        }

        public void AttachToParent(DeviceNode Parent)
        {
            if (Parent == null) return;

            // Moving a node first removes it from its old parent, which detaches that parent if it
            // becomes childless.
            if (this.Parent != null)
                this.Parent.DetachChild(this);

            this.Parent = Parent;
            this.Parent.AttachChild(this);

            // DeviceNodeChanged is raised only for attached nodes. AttachChild has already raised
            // it for the new parent if that parent is attached.
            if (Attached)
                if (DeviceNodeChanged != null) DeviceNodeChanged(this, new EventArgs());
        }
        protected void AttachChild(DeviceNode Child)
        {
            if (Child == null) return;
            // Adding an existing child throws instead of listing it twice.
            if (!Children.Contains(Child))
                Children.Add(Child);
            else
                throw new Exception(String.Format("DeviceNode \"{0}\" is already a child of DeviceNode \"{1}\" and could therfore not be attached to it.", Child.InstanceID, InstanceID));

            if (Attached)
                if (DeviceNodeChanged != null) DeviceNodeChanged(this, new EventArgs());
        }
    }
}
