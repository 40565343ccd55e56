using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DE.Model.VO
{
    /// <summary>
    /// The libraries the SDK has loaded, the primary one and those of devices, and the one shown.
    /// </summary>
    public class ApplicationVO
    {
        public ObservableCollection<DeviceLibraryVO> DeviceLibraryList { get; private set; }

        public DeviceLibraryVO CurrentDeviceLibrary { get; set; }

        protected ApplicationVO()
        {
            DeviceLibraryList = new ObservableCollection<DeviceLibraryVO>();
        }

        public static ApplicationVO CreateApplicationVO()
        {
            return new ApplicationVO();
        }

        /// <summary>
        /// Null when no loaded library has the handle.
        /// </summary>
        public DeviceLibraryVO FindDeviceLibrary(IntPtr handle)
        {
            return DeviceLibraryList.FirstOrDefault(library => library.Handle == handle);
        }

        public void Dispose()
        {
            CurrentDeviceLibrary = null;
            DeviceLibraryList.Clear();
        }
    }
}
