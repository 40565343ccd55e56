/*
 * Carries one library for library events; the value is set once by the constructor and never
 * changes.
 */
using System;
using DE.Model.VO;

namespace DE.Model.Events
{
    public class DeviceLibraryEventArgs : EventArgs
    {
        public DeviceLibraryVO DeviceLibrary { get; private set; }

        public DeviceLibraryEventArgs(DeviceLibraryVO deviceLibrary)
        {
            DeviceLibrary = deviceLibrary;
        }
    }
}
