/*
 * Carries a single device value for device events; it is read-only after construction.
 */
using System;
using DE.Model.VO;

namespace DE.Model.Events
{
    public class DeviceEventArgs : EventArgs
    {
        public DeviceVO Device { get; private set; }

        public DeviceEventArgs(DeviceVO device)
        {
            Device = device;
        }
    }
}
