/*
 * Declares the calls into the native rmsdk library, together with the result codes it returns, the
 * message kinds it reports and the record types it knows. Libraries, records, tags, devices,
 * partitions and readers cross as opaque IntPtr handles that later calls take back. Strings going
 * in pass through Utf8ZMarshaler as NUL-terminated UTF-8; strings coming out are written into
 * caller buffers whose size is passed by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace DE.Model
{
    /// <summary>
    /// The native side returns these as numbers, and each member after SUCCESS takes the next
    /// number by position, so inserting or reordering members changes which native code each name
    /// stands for.
    /// </summary>
    public enum RET_CODE
    {
        SUCCESS = 0,
        /// <summary>
        /// CopyWorkflow answers this code with the duplicate page.
        /// </summary>
        RECORD_EXISTS,
        RET_RECORD_PASSWORD_PROTECTED,
        RET_RECORD_CORE_NO_LOAN_TOKENS_FOUND,
        RET_RECORD_CORE_LOAN_NOT_ON_RECORD,
        /// <summary>
        /// When it is a book's PermissionData, CopyWorkflow reads this as needing device activation
        /// before a copy to a device.
        /// </summary>
        RET_RECORD_CORE_USER_NOT_ACTIVATED,
        /// <summary>
        /// A file or folder that can't be read or written, or a handle or page that is out of range.
        /// </summary>
        RET_ERROR,
        /// <summary>
        /// The file handed to fulfilment is no ACSM voucher.
        /// </summary>
        RET_FULFILLMENT_INVALID_ACSM
    }

    /// <summary>
    /// Also numbered by position from 0; for example, DEVICE_ADDED is 16 and READER_PAGE_CHANGED is
    /// 22.
    /// </summary>
    public enum MSG_TYPE
    {
        RMSDK_WRAPPER_TRACE = 0,
        LIBRARY_LOADED,
        LIBRARY_ERROR,
        LIBRARY_RECORD_ADDED,
        LIBRARY_RECORD_REMOVED,
        LIBRARY_RECORD_CHANGED,
        LIBRARY_TAG_ADDED,
        LIBRARY_TAG_CHANGED,
        LIBRARY_TAG_REMOVED,
        LIBRARY_RECORD_THUMBNAIL_CHANGED,
        LIBSYNC_DWNLD_START,
        LIBSYNC_DWNLD_PROGRESS,
        LIBSYNC_LICWRITE_PROGRESS,
        LIBSYNC_DWNLD_ERROR,
        LIBSYNC_DWNLD_END,
        LIBSYNC_OBJECTION_TO_AUTO_DOWNLOAD_BOOK,
        DEVICE_ADDED,
        DEVICE_REMOVED,
        DEVICE_PARTITION_ADDED,
        DEVICE_PARTITION_REMOVED,
        CREATE_NEW_WEBVIEW,
        REMOVE_WEBVIEW,
        /// <summary>
        /// param1 is the reader handle, param2 the new page number (from 1).
        /// </summary>
        READER_PAGE_CHANGED
    }

    /// <summary>
    /// Passed to library_addRecord and reader_open to give the file's format.
    /// </summary>
    public enum RECORD_TYPE
    {
        UNKNOWN = 0,
        EPUB,
        PDF
    }

    /// <summary>
    /// Sequential layout keeps the two handles in their declared order, so the struct matches two
    /// pointer-sized native fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LibSyncRec
    {
        public IntPtr libHandle;
        public IntPtr recordHandle;
    }

    /// <summary>
    /// Hands a UTF-8 byte[] to the SDK as the NUL-terminated string it reads.
    /// </summary>
    public class Utf8ZMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// One shared instance serves every call, since the marshaler holds no state.
        /// </summary>
        private static readonly Utf8ZMarshaler instance = new Utf8ZMarshaler();

        /// <summary>
        /// The runtime calls this to obtain the marshaler; the cookie is ignored.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        /// <summary>
        /// Allocates one byte more than the data for the terminator: 3 bytes give a 4-byte block
        /// whose last byte is 0. A zero byte inside the data would end the string early for the
        /// native side.
        /// </summary>
        public IntPtr MarshalManagedToNative(object managed)
        {
            byte[] bytes = (byte[])managed;
            IntPtr native = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            Marshal.WriteByte(native, bytes.Length, 0);
            return native;
        }

        public void CleanUpNativeData(IntPtr native)
        {
            // Releases the block allocated by MarshalManagedToNative once the call returns.
            Marshal.FreeHGlobal(native);
        }

        public object MarshalNativeToManaged(IntPtr native)
        {
            // Only strings going to native code use this marshaler, so the reverse direction
            // throws.
            throw new NotSupportedException();
        }

        public void CleanUpManagedData(object managed)
        {
        }

        public int GetNativeDataSize()
        {
            // Returns -1 because the marshaled value is a reference type, not a fixed-size value.
            return -1;
        }
    }

    /// <summary>
    /// The native reading SDK. Strings cross as UTF-8 bytes; a string getter writes at most
    /// size bytes into buffer and sets size to the whole length, so ModelUtils.GetMutableString
    /// retries with a larger buffer.
    /// </summary>
    public static class RMSDK_API
    {
        /// <summary>
        /// The loader looks this name up with the platform's library extension added.
        /// </summary>
        private const string DLL = "rmsdk";
        /// <summary>
        /// StdCall must match how the native exports were built, or calls fail or corrupt the
        /// stack.
        /// </summary>
        private const CallingConvention CC = CallingConvention.StdCall;

        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE rmsdk_init([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8ZMarshaler))] byte[] resFolder);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern void rmsdk_quit();
        /// <summary>
        /// The delegate is passed as a native function pointer; the caller must keep it referenced
        /// for as long as the SDK may call it, because the garbage collector does not see the
        /// native copy.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern void rmsdk_setCallBack(Delegate callback);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE de_getVersionInfo(byte[] buffer, ref uint size);

        #region library

        /// <summary>
        /// 0 stands for the primary library's partition.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC, EntryPoint = "library_load")]
        public static extern RET_CODE library_load(uint primary, ref IntPtr libHandle);
        /// <summary>
        /// Binds the same export as the uint overload; LibraryOf passes a partition handle here and
        /// reads the new library's handle from libHandle.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_load(IntPtr partition, ref IntPtr libHandle);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_getName(IntPtr lib, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_getDocumentFolderURL(IntPtr lib, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern uint library_getRecordCount(IntPtr lib);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr library_getRecord(IntPtr lib, uint index);
        /// <summary>
        /// The path goes out as NUL-terminated UTF-8; CopyBook gets RECORD_EXISTS from here when
        /// the file name is already held.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_addRecord(IntPtr lib, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8ZMarshaler))] byte[] path, RECORD_TYPE type);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_removeRecord(IntPtr lib, IntPtr record);

        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE record_getURL(IntPtr record, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RECORD_TYPE record_getType(IntPtr record);
        /// <summary>
        /// name is "DC.title", "DC.creator" or "DC.publisher".
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE record_getMetadata(IntPtr record, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8ZMarshaler))] byte[] name, byte[] buffer, ref uint size);
        /// <summary>
        /// PermissionDataProxy returns this code unchanged, with SUCCESS meaning the book may be
        /// opened.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE record_checkPermission(IntPtr record);

        #endregion

        #region tags

        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr library_getPurchasedTag(IntPtr lib);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr library_getBorrowedTag(IntPtr lib);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern uint library_getTagCount(IntPtr lib);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr library_getTag(IntPtr lib, uint index);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_addTag(IntPtr lib, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8ZMarshaler))] byte[] name);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_renameTag(IntPtr lib, IntPtr tag, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8ZMarshaler))] byte[] name);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE library_removeTag(IntPtr lib, IntPtr tag);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE tag_getName(IntPtr tag, byte[] buffer, ref uint size);
        /// <summary>
        /// Takes the record's own library; PutOnShelfBtn_Click passes each book's LibHandle.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE tag_addRecord(IntPtr lib, IntPtr tag, IntPtr record);
        /// <summary>
        /// A bool return is marshaled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern bool tag_hasRecord(IntPtr tag, IntPtr record);

        #endregion

        #region devices

        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr deviceProvider_getProvider(uint index);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE deviceProvider_getIdentifier(IntPtr provider, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr deviceProvider_getDevice(IntPtr provider, uint index);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr device_getProvider(IntPtr device);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE device_getDeviceName(IntPtr device, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE device_getDeviceType(IntPtr device, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr device_getPartition(IntPtr device, uint index);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern IntPtr partition_getDevice(IntPtr partition);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE partition_getPartitionName(IntPtr partition, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE partition_getPartitionType(IntPtr partition, byte[] buffer, ref uint size);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE partition_getRootURL(IntPtr partition, byte[] buffer, ref uint size);

        #endregion

        #region reader

        /// <summary>
        /// On success, reader receives the handle that reader_getPageCount, reader_goToPage and
        /// reader_close take.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE reader_open([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8ZMarshaler))] byte[] path, RECORD_TYPE type, ref IntPtr reader);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern int reader_getPageCount(IntPtr reader);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE reader_goToPage(IntPtr reader, int page);
        [DllImport(DLL, CallingConvention = CC)]
        public static extern void reader_close(IntPtr reader);

        #endregion

        #region licence server and cloud

        /// <summary>
        /// FulfillmentDataProxy passes a zero library handle; the voucher path goes out as
        /// NUL-terminated UTF-8.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE fulfillment_fulfill(IntPtr lib, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8ZMarshaler))] byte[] acsmPath);
        /// <summary>
        /// Needs both the book's library handle and its record handle, as DRMDataProxy passes them.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE drm_returnLoan(IntPtr lib, IntPtr record);
        /// <summary>
        /// Takes a device handle rather than a partition; CopyWorkflow passes the target place's
        /// device.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE drm_activateDevice(IntPtr device);
        /// <summary>
        /// CloudSyncDataProxy calls this with the primary library when the window loads.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)]
        public static extern RET_CODE libsync_sync(IntPtr lib);

        #endregion
    }
}
