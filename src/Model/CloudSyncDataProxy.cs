namespace DE.Model
{
    using DE.Model.VO;

    public class CloudSyncDataProxy : DataProxy
    {
        /// <summary>
        /// Downloads the library's books that are in the cloud only; the SDK reports each one
        /// through the LIBSYNC messages.
        /// </summary>
        public RET_CODE Sync(DeviceLibraryVO library)
        {
            return RMSDK_API.libsync_sync(library.Handle);
        }
    }
}
