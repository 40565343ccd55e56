using System;

namespace DE.Model.VO
{
    /// <summary>
    /// One partition of a device; its library is loaded from the partition.
    /// </summary>
    public class DeviceVO
    {
        public string Type { get; private set; }
        public string Name { get; private set; }
        public string RootUrl { get; private set; }
        public IntPtr Partition { get; private set; }
        public IntPtr Device { get; private set; }

        public DeviceVO(string type, string name, string rootUrl, IntPtr partition, IntPtr device)
        {
            Type = type;
            Name = name;
            RootUrl = rootUrl;
            Partition = partition;
            Device = device;
        }
    }
}
