/*
 * Event data that carries one WinUsbDevice, set by the constructor and readable or replaceable
 * through the M1Device property.
 */
using System;

namespace BRADEDEX.WinUSB
{
    public class CommanderEventArgs : EventArgs
    {
        private WinUsbDevice m_device;
        public CommanderEventArgs(WinUsbDevice M1Device)
        {
            m_device = M1Device;
        }

        public WinUsbDevice M1Device
        {
            get { return m_device; }
            set { m_device = value; }
        }

    }
}
