/*
 * Checks that a folder created under the devices directory is reported through
 * MainDataProxy.DeviceAdded under the folder's name. It then checks that the library loaded from
 * that device's partition lists the PDF placed in the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DE.Model;
using DE.Model.Events;
using DE.Model.VO;
using Xunit;

namespace DE.Tests
{
    public class DeviceTests
    {
        public DeviceTests()
        {
            Sdk.Start();
        }

        [Fact]
        public void SubFolderOfTheDevicesFolderIsFoundWithItsLibrary()
        {
            string reader = Path.Combine(Sdk.Devices, "Reader One");
            Directory.CreateDirectory(reader);
            File.WriteAllText(Path.Combine(reader, "On Device.pdf"), "%PDF-1.4 /Type /Page");

            List<DeviceVO> found = new List<DeviceVO>();
            // The handler is kept in a variable so that the same delegate can be removed later,
            // and later device events no longer add to this list.
            EventHandler<DeviceEventArgs> added = (sender, e) => found.Add(e.Device);
            MainDataProxy.Instance.DeviceAdded += added;
            // The SDK's watcher notices a new sub-folder within a poll.
            for (int i = 0; i < 50 && found.Count == 0; i++)
            {
                // Up to 50 tries, 100 ms apart, give the watcher about five seconds before Single
                // fails on an empty list.
                Thread.Sleep(100);
                MainDataProxy.Instance.FindDevices();
            }
            MainDataProxy.Instance.DeviceAdded -= added;

            // Single also fails if the device was reported more than once.
            DeviceVO device = found.Single();
            Assert.Equal("Reader One", device.Name);
            IntPtr libHandle = IntPtr.Zero;
            Assert.Equal(RET_CODE.SUCCESS, RMSDK_API.library_load(device.Partition, ref libHandle));
            DeviceLibraryVO library = new DeviceLibraryVO(libHandle);
            library.UpdateBookList();
            Assert.Equal("Reader One", library.Name);
            Assert.Equal("On Device", library.BookList.Single().Title);
            // The folder is deleted so that other tests in this run do not see the device.
            Directory.Delete(reader, true);
        }
    }
}
