/*
 * Carries a shelf tag together with the library holding it for tag events; both properties are
 * fixed at construction.
 */
using System;
using DE.Model.VO;

namespace DE.Model.Events
{
    public class TagEventArgs : EventArgs
    {
        public DeviceLibraryVO DeviceLibrary { get; private set; }
        public TagVO Tag { get; private set; }

        public TagEventArgs(DeviceLibraryVO deviceLibrary, TagVO tag)
        {
            DeviceLibrary = deviceLibrary;
            Tag = tag;
        }
    }
}
