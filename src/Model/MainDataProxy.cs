/*
 * Wraps the native reading SDK as an application-wide singleton: its construction initializes the
 * SDK, reads the SDK version and registers a stdcall callback. Library, record, tag, device and
 * partition messages from the SDK update the device libraries held by ApplicationVO and are
 * re-raised as .NET events. Messages it doesn't handle itself go to the open reader proxy and the
 * print proxy. Public methods add and remove book records, open readers, copy files into the
 * primary library and walk device providers, then devices, then partitions. Most sub-proxies are
 * built on first access, and CleanUp disposes the model before quitting the SDK.
 */
using System.Windows;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System;

namespace DE.Model
{
    using DE.Model.VO;
    using DE.Model.Utils;
    using DE.Model.Events;
    using DE.LocalResources;

    public class MainDataProxy : DataProxy
    {
        #region constants

        /// <summary>
        /// Stdcall signature the SDK uses to report every message; param1 and param2 mean different
        /// things for each MSG_TYPE.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void CallBackDelegate(MSG_TYPE msg, IntPtr param1, IntPtr param2);
        /// <summary>
        /// Keeps the delegate passed to rmsdk_setCallBack reachable, so the garbage collector can't
        /// reclaim it while native code still holds its function pointer.
        /// </summary>
        private CallBackDelegate _callback;

        #endregion

        #region Singleton

        /// <summary>
        /// Built by the static initializer, so the first touch of the type runs the constructor and
        /// with it rmsdk_init and the callback registration.
        /// </summary>
        private static MainDataProxy _instance = new MainDataProxy();

        public static MainDataProxy Instance { get { return _instance; } }

        #endregion

        #region properties

        /// <summary>
        /// Replaced each time a reader is opened, set to null when InitReader meets an unsupported
        /// type, and checked by the callback's default branch before forwarding messages.
        /// </summary>
        public ReaderDataProxy MainReaderDataProxy { get; private set; }

        /// <summary>
        /// Lazily created DataProxy
        /// for fulfillment tasks
        /// </summary>
        public FulfillmentDataProxy FulfillmentDataProxy
        {
            get
            {
                // The first read creates the proxy; later reads return the same instance.
                if (_fulfillmentDataProxy == null)
                {
                    _fulfillmentDataProxy = new FulfillmentDataProxy();
                }

                return _fulfillmentDataProxy;
            }
        }

        /// <summary>
        /// Lazily created DataProxy
        /// for permission tasks
        /// </summary>
        public PermissionDataProxy PermissionDataProxy
        {
            get
            {
                if (_permissionDataProxy == null)
                {
                    _permissionDataProxy = new PermissionDataProxy();
                }

                return _permissionDataProxy;
            }
        }

        /// <summary>
        /// Lazily created DataProxy
        /// for copy tasks
        /// </summary>
        public CopyDataProxy CopyDataProxy
        {
            get
            {
                if (_copyDataProxy == null)
                {
                    _copyDataProxy = new CopyDataProxy();
                }

                return _copyDataProxy;
            }
        }

        /// <summary>
        /// PrintDataProxy
        /// </summary>
        public PrintDataProxy PrintDataProxy = new PrintDataProxy();

        /// <summary>
        /// Lazily created DataProxy
        /// for vendor tasks
        /// </summary>
        public VendorDataProxy VendorDataProxy
        {
            get
            {
                if (_vendorDataProxy == null)
                {
                    _vendorDataProxy = new VendorDataProxy();
                }

                return _vendorDataProxy;
            }
        }
        
        /// <summary>
        /// DataProxy for user setting
        /// </summary>
        public PreferencesDataProxy _preferencesDataProxy = PreferencesDataProxy.Instance;
        /// <summary>
        /// Backing field for DRMDataProxy, created on first read.
        /// </summary>
        private DRMDataProxy _drmDataProxy = null;
        /// <summary>
        /// Backing field for CloudSyncDataProxy, created on first read.
        /// </summary>
        private CloudSyncDataProxy _cloudSyncDataProxy = null;

        /// <summary>
        /// List of devices
        /// </summary>
        private ObservableCollection<DeviceVO> _deviceList = null;

        /// <summary>
        /// List of vendors
        /// </summary>
        ObservableCollection<VendorVO> _vendorList = null;

        /// <summary>
        /// Backing fields for the lazily created proxies above; the constructor already forces the
        /// vendor one by reading VendorDataProxy.
        /// </summary>
        FulfillmentDataProxy _fulfillmentDataProxy = null;
        PermissionDataProxy _permissionDataProxy = null;
        CopyDataProxy _copyDataProxy = null;
        VendorDataProxy _vendorDataProxy = null;
        #endregion

        /// <summary>
        /// Order matters: _data must hold the ApplicationVO before anything reads the ApplicationVO
        /// property, and the SDK must be initialized before the version query and callback
        /// registration.
        /// </summary>
        protected MainDataProxy()
        {
            _data = ApplicationVO.CreateApplicationVO();
            // The application base path normally ends in a separator, so appending gives something
            // like base\resources\ for the SDK's resource folder.
            string resourceFolderPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            resourceFolderPath += "resources\\";
            // The SDK takes the folder as UTF-8 bytes.
            byte[] resFolderBytes = Encoding.UTF8.GetBytes(resourceFolderPath);

            RET_CODE ret = RMSDK_API.rmsdk_init(resFolderBytes);
            // GetMutableString is handed a lambda that fills a byte buffer and its size through
            // the SDK; the version is read once here and served unchanged by VersionInfo.
            _versionInfo = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.de_getVersionInfo(buffer, ref size));
            
            // Stores the delegate in _callback and registers it in one expression, so the
            // registered instance is exactly the one kept alive.
            RMSDK_API.rmsdk_setCallBack(_callback = RMSDKCallBack);
            
            // Reading VendorDataProxy here creates the vendor proxy during construction; the list
            // reference is captured once.
            _vendorList = VendorDataProxy.VendorList;
        }

        public bool isBackingToLibrary = false;

        #region Event methods

        /// <summary>
        /// These events are invoked without a null check, so each needs a handler attached before
        /// the matching SDK message can arrive.
        /// </summary>
        public event EventHandler<DeviceLibraryEventArgs> LibraryLoaded;

        public event EventHandler<BookRecordEventArgs> BookRecordAdded;

        public event EventHandler<BookRecordEventArgs> BookRecordRemoved;

        public event EventHandler<ReaderEventArgs> ReaderClosed;

        public event EventHandler<TagEventArgs> TagAdded;
        public event EventHandler<TagEventArgs> TagRemoved;
        public event EventHandler<TagEventArgs> TagChanged;

        public event EventHandler<DeviceEventArgs> DeviceAdded;
        public event EventHandler<DeviceEventArgs> DeviceRemoved;

        public event EventHandler<PartitionEventArgs> PartitionRemoved;

        #endregion

        #region API

        /// <summary>
        /// The handle written back is not kept; DeviceLibraryVO objects are built in the
        /// LIBRARY_LOADED branch of RMSDKCallBack.
        /// </summary>
        public bool LoadLibrary()
        {
            IntPtr libHandle = IntPtr.Zero;
            
            RET_CODE ret = RMSDK_API.library_load(0, ref libHandle);
            return ret == RET_CODE.SUCCESS;
        }

        /// <summary>
        /// copy a book into the library.
        /// Shows a dialog when the book can't be added.
        /// Returns true when the book was added or the user is not activated.
        /// </summary>
        /// <param name="libvo"></param>
        /// <param name="filePath"></param>
        public bool AddBookRecord(DeviceLibraryVO libvo, string filePath)
        {
            // Rejects files whose type ModelUtils can't recognize before any SDK call.
            RECORD_TYPE bookType = ModelUtils.GetBookType(filePath);
            if (bookType == RECORD_TYPE.UNKNOWN)
            {
                DE.View.Dialogs.DialogFactory.AddInvalidTypeBook();
                return false;
            }

            string fileName = ModelUtils.GetFileName(filePath);
            // The folder comes from the primary library, not from libvo, and is only used to
            // validate the file name against it.
            string libPath = ModelUtils.GetRawPath(ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.library_getDocumentFolderURL(GetPrimaryLibrary().Handle, buffer, ref size)));
            // An empty file name or one that fails CheckFileValid against the library folder stops
            // the add with a dialog.
            if (fileName == "" ||
                !ModelUtils.CheckFileValid(fileName, libPath))
            {
                DE.View.Dialogs.DialogFactory.AddInvalidNameBook(fileName);
                return false;
            }

            // Encodes the source file path as UTF-8 for the native call; the record is added to
            // the primary library.
            byte[] libPathBytes = Encoding.UTF8.GetBytes(filePath);
            RET_CODE ret = RMSDK_API.library_addRecord(GetPrimaryLibrary().Handle, libPathBytes, bookType);
            
            // Return codes map as follows: SUCCESS returns true, user-not-activated shows a dialog
            // and returns true, and every other code shows its dialog and returns false. An
            // existing record shows a dialog only while AddBookDialogViewModel.isShowDialog is
            // set.
            if (ret == RET_CODE.RECORD_EXISTS)
            {
                if (DE.ViewModel.Dialogs.AddBookDialogViewModel.isShowDialog)
                    DE.View.Dialogs.DialogFactory.AddExistBook(ModelUtils.GetFileName(filePath));
            }
            else if (ret == RET_CODE.RET_RECORD_PASSWORD_PROTECTED)
            {
                DE.View.Dialogs.DialogFactory.AddPasswordProtectedBook();
            }
            else if (ret == RET_CODE.RET_RECORD_CORE_NO_LOAN_TOKENS_FOUND)
            {
                DE.View.Dialogs.DialogFactory.AddTransferLoanBook();
            }
            else if (ret == RET_CODE.RET_RECORD_CORE_LOAN_NOT_ON_RECORD)
            {
                DE.View.Dialogs.DialogFactory.AddReturnedBook();
            }
            else if (ret == RET_CODE.RET_RECORD_CORE_USER_NOT_ACTIVATED)
            {
                DE.View.Dialogs.DialogFactory.AddUserNotActivatedBook(ModelUtils.GetFileName(filePath));
                return true;
            }
            else if (ret == RET_CODE.SUCCESS)
            {
                return true;
            }
            else
            {
                DE.View.Dialogs.DialogFactory.AddErrorBook();
            }

            return false;
        }

        /// <summary>
        /// Uses the handles stored on the record; the book list is not touched here, since the
        /// LIBRARY_RECORD_REMOVED branch of the callback removes the VO and raises
        /// BookRecordRemoved.
        /// </summary>
        public void RemoveBookRecord(DeviceLibraryVO libvo, BookRecordVO bookrecord)
        {
            RMSDK_API.library_removeRecord(bookrecord.LibHandle, bookrecord.Handle);
        }

        /// <summary>
        /// Picks the reader proxy by record type; EPUB and PDF are the only types accepted.
        /// </summary>
        public bool InitReader(BookRecordVO book)
        {
            if (book.Type == RECORD_TYPE.EPUB)
            {
                MainReaderDataProxy = new EpubReaderDataProxy();
            }
            else if (book.Type == RECORD_TYPE.PDF)
            {
                MainReaderDataProxy = new PdfReaderDataProxy();
            }
            else
            {
                MainReaderDataProxy = null;
                return false;
            }

            // On a failed Init the new proxy stays in MainReaderDataProxy, but no close handler is
            // attached and the recent list is unchanged.
            if (!MainReaderDataProxy.Init(book))
            {
                return false;
            }

            // Attached only after a successful Init; This_OnReaderClosed detaches itself, so each
            // open leaves at most one subscription.
            MainReaderDataProxy.ReaderClosed += This_OnReaderClosed;
            GetPrimaryLibrary().AddBookToRecentReadBookList(book);

            return true;
        }

        /// <summary>
        /// The primary library is the first one whose Name is null; otherwise the first entry is
        /// used, so the list must hold at least one library.
        /// </summary>
        public DeviceLibraryVO GetPrimaryLibrary()
        {
            foreach (DeviceLibraryVO library in ApplicationVO.DeviceLibraryList)
            {
                if (library.Name == null) return library;
            }
            return ApplicationVO.DeviceLibraryList[0];
        }

        /// <summary>
        /// Opens a file by path without adding it to any library or to the recent list; returns
        /// null for an unsupported type or a failed Init.
        /// </summary>
        public BookRecordVO InitReaderWithBookPath(string bookPath)
        {
            switch (ModelUtils.GetBookType(bookPath))
            {
                case RECORD_TYPE.EPUB:
                    MainReaderDataProxy = new EpubReaderDataProxy();
                    break;
                case RECORD_TYPE.PDF:
                    MainReaderDataProxy = new PdfReaderDataProxy();
                    break;
                default:
                    return null;
            }

            // The BookRecordVO is built from the path; the close handler adds a book to the recent
            // list only when its Handle is non-zero.
            BookRecordVO book = new BookRecordVO(bookPath);
            
            if (!MainReaderDataProxy.Init(book))
            {
                return null;
            }

            MainReaderDataProxy.ReaderClosed += This_OnReaderClosed;
            return book;
        }

        public string CopyBookToLibrary(string bookPath)
        {
            string libPath = ModelUtils.GetRawPath(ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.library_getDocumentFolderURL(GetPrimaryLibrary().Handle, buffer, ref size)));
            // GetFreeBookPath chooses the destination inside the primary library's document
            // folder.
            string targetPath = ModelUtils.GetFreeBookPath(bookPath, libPath);
            try
            {
                // Overwrite is false, so an existing target throws and ends in the catch below.
                File.Copy(bookPath, targetPath, false);
                return targetPath;
            }
            catch (Exception)
            {
                MessageBox.Show("Copy Failed", "Error");
            }
            // An empty string signals failure to the caller after the error box has been shown.
            return "";
        }

        /// <summary>
        /// Disposes the model objects and the print proxy first, then quits the SDK last.
        /// </summary>
        public void CleanUp()
        {
            ApplicationVO.Dispose();
            PrintDataProxy.Dispose();
            RMSDK_API.rmsdk_quit();
        }

		/// <summary>
        /// The only purpose of this function is to trigger the LibraryLoaded event just like the RMSDKCallBack function.
        /// This is done to overcome an issue where the 'Convert/Delete' buttons in the DownloadedBooksPageUI will get disabled 
        /// when a selected library is immediately loaded after the application is opened.
        /// </summary>
		public void SelectDeviceLibrary(DeviceLibraryVO deviceLibrary)
		{
			// Unlike SetCurrentLibrary, this does not refresh the book list before raising
			// LibraryLoaded.
			ApplicationVO.CurrentDeviceLibrary = deviceLibrary;

			LibraryLoaded(this, new DeviceLibraryEventArgs(deviceLibrary));
		}

        #endregion

        #region Callback

        /// <summary>
        /// Entry point for all SDK notifications; each case decodes param1 and param2 according to
        /// its message type.
        /// </summary>
        private void RMSDKCallBack(MSG_TYPE msg, IntPtr param1, IntPtr param2)
        {
            switch (msg)
            {
                case MSG_TYPE.RMSDK_WRAPPER_TRACE:
                    {
                        string s = "";
                        try {
                            // param1 is an ANSI C string; PtrToStringAnsi gives null for a zero
                            // pointer, hence the null check below.
                            s = Marshal.PtrToStringAnsi(param1);
                        } catch (ArgumentException ex) {
                            Console.WriteLine(ex.Message);
                        }
                        
                        if (s != null)
                        {
                            Console.WriteLine(s);
                        }
                        break;
                    }
                case MSG_TYPE.LIBRARY_LOADED:
                    {
                        Console.WriteLine("LIBRARY_LOADED");
                        // param1 is the library handle.
                        IntPtr libHandle = param1;
                        // A handle not seen before gets a new VO that is added, made current,
                        // filled with tags and books, and announced through LibraryLoaded. A known
                        // handle only has its book list refreshed, with no event.
                        if (ApplicationVO.FindDeviceLibrary(libHandle) == null)
                        {
                            DeviceLibraryVO vo = new DeviceLibraryVO(libHandle);
                            ApplicationVO.DeviceLibraryList.Add(vo);
                            ApplicationVO.CurrentDeviceLibrary = vo;

                            vo.UpdateTagList();
                            vo.UpdateBookList();
                            LibraryLoaded(this, new DeviceLibraryEventArgs(vo));
                        }
                        else
                        {
                            DeviceLibraryVO libraryVo = ApplicationVO.FindDeviceLibrary(libHandle);
                            libraryVo.UpdateBookList();
                        }
                        
                        break;
                    }
                case MSG_TYPE.LIBRARY_ERROR:
                    {
                        Console.WriteLine("LIBRARY_ERROR");
                        string s = "";
                        try {
                            // The error text arrives in param2; if conversion throws, the dialog
                            // gets an empty string.
                            s = Marshal.PtrToStringAnsi(param2);
                        } catch (ArgumentException ex) {
                            Console.WriteLine(ex.Message);
                        }
                        DE.View.Dialogs.DialogFactory.UnknownError(s);
                        break;
                    }
                case MSG_TYPE.LIBRARY_RECORD_ADDED:
                    {
                        Console.WriteLine("LIBRARY_RECORD_ADDED");
                        // param1 is the library handle and param2 the new record's handle.
                        IntPtr libHandle = param1;
                        DeviceLibraryVO libraryVo = ApplicationVO.FindDeviceLibrary(libHandle);
                        IntPtr recordHandle = param2;
                        BookRecordVO book = new BookRecordVO(recordHandle);

                        // collect basic data to BookRecordVO
                        book.InitData();
                        // LibHandle must be set before the book enters the list, because
                        // RemoveBookRecord later passes it back to the SDK.
                        book.LibHandle = libHandle;
                        libraryVo.BookList.Add(book);

                        // collect metadata to BookRecordVO
                        // PLEASE ADD ANY OTHER FUNCTIONS ONLY AFTER SetMetaData() AND PRIOR TO UpdateMetaData()
                        book.SetMetaData();
                        book.LoadPermissionData();
                        book.UpdateMetaData();

                        // collect tag data to BookRecordVO
                        book.SetTagList(libHandle);
                        // Tags are read after metadata, and the permission state is assigned last,
                        // just before BookRecordAdded fires with the fully loaded book.
                        book.UpdateTagList();

                        libraryVo.AssignBookPermissionState(book);

                        BookRecordAdded(this, new BookRecordEventArgs(libraryVo, book));

                        break;
                        
                    }
                case MSG_TYPE.LIBRARY_RECORD_REMOVED:
                    {
                        Console.WriteLine("LIBRARY_RECORD_REMOVED");

                        IntPtr libHandle = param1;
                        DeviceLibraryVO libraryVo = ApplicationVO.FindDeviceLibrary(libHandle);
                        IntPtr recordHandle = param2;
                        // Looks up the existing VO by record handle so the removed instance can be
                        // passed on in BookRecordRemoved.
                        BookRecordVO book = libraryVo.FindBookRecord(recordHandle);

                        libraryVo.RemoveBook(book);
                        BookRecordRemoved(this, new BookRecordEventArgs(libraryVo, book));

                        break;
                        
                    }
                case MSG_TYPE.LIBRARY_RECORD_CHANGED:
                    {
                        Console.WriteLine("LIBRARY_RECORD_CHANGED");

                        IntPtr libHandle = param1;
                        DeviceLibraryVO libraryVo = ApplicationVO.FindDeviceLibrary(libHandle);
                        IntPtr recordHandle = param2;
                        // Finds the changed record among the library's existing VOs by its handle.
                        BookRecordVO book = libraryVo.FindBookRecord(recordHandle);

                        //PLEASE HAVE CODE ONLY FOR TAG UPDATE IN THIS BLOCK BECAUSE THIS IS ALSO CALLED WHEN WE CONVERT A BOOK
                        libraryVo.UpdateBookTagList(book);

                        // Notifies listeners on the book itself rather than through a
                        // MainDataProxy event.
                        book.DispatchContentChangedEvent();

                        break;
                    }
                case MSG_TYPE.LIBRARY_TAG_ADDED:
                    {
                        Console.WriteLine("LIBRARY_TAG_ADDED");

                        IntPtr libHandle = param1;
                        DeviceLibraryVO libraryVo = ApplicationVO.FindDeviceLibrary(libHandle);

                        // The purchased and borrowed tags are skipped, so they get no entry from
                        // this branch and raise no TagAdded.
                        var purchasedTag = RMSDK_API.library_getPurchasedTag(libHandle);
                        var borrowedTag = RMSDK_API.library_getBorrowedTag(libHandle);

                        if ((param2 != purchasedTag) && (param2 != borrowedTag))
                        {
                            // The tag is created first, then named, then looked up again so the
                            // event carries the stored TagVO.
                            libraryVo.AddTag(param2);

                            libraryVo.AddTagName(param2);
                            TagAdded(this, new TagEventArgs(libraryVo, libraryVo.FindTag(param2)));
                        }

                        break;
                        
                    }
                case MSG_TYPE.LIBRARY_TAG_CHANGED:
                    {
                        Console.WriteLine("LIBRARY_TAG_CHANGED");

                        IntPtr libHandle = param1;
                        DeviceLibraryVO libraryVo = ApplicationVO.FindDeviceLibrary(libHandle);

                        // Takes the new name from the SDK and writes it to both Name and AutoName
                        // of the existing tag.
                        String name = libraryVo.GetTagName(param2);
                        libraryVo.FindTag(param2).Name = name;
                        libraryVo.FindTag(param2).AutoName = name;
                        TagChanged(this, new TagEventArgs(libraryVo, libraryVo.FindTag(param2)));

                        break;
                        
                    }
                case MSG_TYPE.LIBRARY_TAG_REMOVED:
                    {
                        Console.WriteLine("LIBRARY_TAG_REMOVED");

                        IntPtr libHandle = param1;
                        DeviceLibraryVO libraryVo = ApplicationVO.FindDeviceLibrary(libHandle);

                        // The event is raised before DeleteTag, so handlers still receive the tag
                        // object while the library holds it.
                        TagRemoved(this, new TagEventArgs(libraryVo, libraryVo.FindTag(param2)));
                        libraryVo.DeleteTag(param2);

                        break;
                    }
                // Thumbnail changes and download start, error and end messages are acknowledged
                // without any action.
                case MSG_TYPE.LIBRARY_RECORD_THUMBNAIL_CHANGED:
                    {
                        break;
                    }
                case MSG_TYPE.LIBSYNC_DWNLD_START:
                    {
                        break;
                    }
                case MSG_TYPE.LIBSYNC_DWNLD_PROGRESS:
                case MSG_TYPE.LIBSYNC_LICWRITE_PROGRESS:
                    {
                        // param1 points to a LibSyncRec that names the library and the record;
                        // param2 points to a double fraction.
                        LibSyncRec libSyncRec = (LibSyncRec)Marshal.PtrToStructure(param1, typeof(LibSyncRec));
                        IntPtr libHandle = libSyncRec.libHandle;
                        DeviceLibraryVO devLib = ApplicationVO.FindDeviceLibrary(libHandle);
                        IntPtr recordHandle = libSyncRec.recordHandle;
                        BookRecordVO book = devLib.FindBookRecord(recordHandle);

                        // The fraction is scaled to a percentage, for example 0.42 becomes 42.
                        book.SyncProgressPercentage = (double)Marshal.PtrToStructure(param2, typeof(double)) * 100;
                        break;
                    }
                case MSG_TYPE.LIBSYNC_DWNLD_ERROR:
                case MSG_TYPE.LIBSYNC_DWNLD_END:
                    {
                        break;
                    }
                case MSG_TYPE.LIBSYNC_OBJECTION_TO_AUTO_DOWNLOAD_BOOK:
                    {
                        // Answers the SDK by writing 1 or 0 into the int at param1, based on the
                        // user's automatic download setting.
                        Marshal.WriteInt32(param1, 
                            MainWindow.Instance._settings.AutomaticDownloadForSyncedBooks ? 1 : 0);
                        break;
                    }
                case MSG_TYPE.DEVICE_ADDED:
                    {
                        Console.WriteLine("DEVICE_ADDED");

                        // param1 is a device handle; each of its partitions raises DeviceAdded
                        // through FindPartitions.
                        if (param1 != IntPtr.Zero)
                            FindPartitions(param1);

                        break;
                        
                    }
                case MSG_TYPE.DEVICE_REMOVED:
                    {
                        Console.WriteLine("DEVICE_REMOVED");

                        // Only the device handle is known here, so the DeviceVO carries an empty
                        // name and root URL and a zero partition handle.
                        DeviceRemoved(this, new DeviceEventArgs(new DeviceVO("Device", "", "", IntPtr.Zero, param1)));

                        break;
                        
                    }
                case MSG_TYPE.DEVICE_PARTITION_REMOVED:
                    {
                        Console.WriteLine("DEVICE_PARTITION_REMOVED");
                        
                        // param1 is the partition handle passed straight to listeners.
                        PartitionRemoved(this, new PartitionEventArgs(param1));
                        
                        break;
                        
                    }
                case MSG_TYPE.DEVICE_PARTITION_ADDED:
                    {
                        Console.WriteLine("DEVICE_PARTITION_ADDED");

                        if (param1 != IntPtr.Zero)
                        {
                            // param1 is the partition handle; the name falls back to the device
                            // name and then to ModelRes.STR_UNKNOWN.
                            String devName = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.partition_getPartitionName(param1, buffer, ref size));
                            String rootUrl = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.partition_getRootURL(param1, buffer, ref size));
                            String partitionType = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.partition_getPartitionType(param1, buffer, ref size));
                            IntPtr dev = RMSDK_API.partition_getDevice(param1);
                            if (devName == "") devName = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.device_getDeviceName(dev, buffer, ref size));
                            if (devName == "") devName = ModelRes.STR_UNKNOWN;

                            String dpIdentifier = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.deviceProvider_getIdentifier
                                            (RMSDK_API.device_getProvider(RMSDK_API.partition_getDevice(param1)), buffer, ref size));
                            // Partitions whose device comes from the provider identified as
                            // "primary" raise no DeviceAdded, matching the provider filter in
                            // FindDevices.
                            if (dpIdentifier != "primary")
                            {
                                DeviceAdded(this, new DeviceEventArgs(new DeviceVO("Device", devName, rootUrl, param1, dev)));
                            }
                        }
                        break;

                    }
                case MSG_TYPE.CREATE_NEW_WEBVIEW:
                    {
                        // param1 is an ANSI URL handed to MainWindow.
                        String url = Marshal.PtrToStringAnsi(param1);
                        MainWindow.CreateNewWebView(url);
                        break;
                    }
                case MSG_TYPE.REMOVE_WEBVIEW:
                    {
                        String url = Marshal.PtrToStringAnsi(param1);
                        MainWindow.RemoveWebView(url);
                        break;
                    }
                default:
                    {
                        // Any other message goes to the reader proxy while a reader is open, then
                        // to the print proxy while a print job exists; both can receive the same
                        // message.
                        if (MainReaderDataProxy != null && MainReaderDataProxy.ReaderVO != null)
                        {
                            MainReaderDataProxy.HandleRMSDKMessage(msg, param1, param2);
                        }

                        if (PrintDataProxy != null && PrintDataProxy.PrintVO != null)
                        {
                            PrintDataProxy.HandleRMSDKMessage(msg, param1, param2);
                        }

                        break;
                    }
            }
        }
        
        void This_OnReaderClosed(object sender, ReaderEventArgs e)
        {
            // The book reaches the recent list only when it has a native record handle;
            // path-opened books without one are left out.
            var book = e.Reader.CurrentBook;
            if(book.Handle != IntPtr.Zero)
                GetPrimaryLibrary().AddBookToRecentReadBookList(book);        
            // Detaches from the current reader proxy so a later open can subscribe again without
            // doubling up.
            MainReaderDataProxy.ReaderClosed -= This_OnReaderClosed;

            // bubble the event
            ReaderClosed(this, e);
        }

        #endregion

        #region Methods

        //used to set the current library in the context of bulk transfer
        public void SetCurrentLibrary(DeviceLibraryVO deviceLibrary)
        {
            // Refreshes the book list before raising LibraryLoaded, so listeners see current
            // contents.
            ApplicationVO.CurrentDeviceLibrary = deviceLibrary;
            deviceLibrary.UpdateBookList();
            LibraryLoaded(this, new DeviceLibraryEventArgs(deviceLibrary));
        }

        #endregion
        #region properties

        /// <summary>
        /// DataProxy
        /// for performing DRM related tasks
        /// </summary>
        public DRMDataProxy DRMDataProxy {
            // The first read creates the proxy; later reads return the same instance.
            get
            {
                if (_drmDataProxy == null) {
                    _drmDataProxy = new DRMDataProxy();
                }

                return _drmDataProxy;
            }
        }
        
        /// <summary>
        /// DataProxy
        /// for performing cloud sync related tasks
        /// </summary>
        public CloudSyncDataProxy CloudSyncDataProxy {
            // The first read creates the proxy; later reads return the same instance.
            get
            {
                if (_cloudSyncDataProxy == null) {
                    _cloudSyncDataProxy = new CloudSyncDataProxy();
                }

                return _cloudSyncDataProxy;
            }
        }
        
        /// <summary>
        /// _data is set to an ApplicationVO in the constructor, so the cast holds.
        /// </summary>
        public ApplicationVO ApplicationVO {
            get{ return (ApplicationVO)_data; }
        }

        private string _versionInfo;
        /// <summary>
        /// Read once in the constructor and never refreshed.
        /// </summary>
        public string VersionInfo {
            get{ return _versionInfo; }
        }
        
        /// <summary>
        /// The same collection the vendor proxy exposed at construction time.
        /// </summary>
        public ObservableCollection<VendorVO> VendorList
        {
            get { return _vendorList; }
        }

        /// <summary>
        /// Stays null until some caller assigns it.
        /// </summary>
        public ObservableCollection<DeviceVO> DeviceList
        {
            get { return _deviceList; }
            set { _deviceList = value; }
        }

        public DeviceLibraryVO CurrentLibrary
        {
            get { return ApplicationVO.CurrentDeviceLibrary; }
        }

        /// <summary>
        /// Needs CurrentDeviceLibrary to be set, or reading LastReadBook fails.
        /// </summary>
        public BookRecordVO CurrentLibraryLastReadBook
        {
            get { return ApplicationVO.CurrentDeviceLibrary.LastReadBook; }
        }    

        #endregion
        
        #region Find Device

        /// <summary>
        /// Device query at first time. 
        /// </summary>
        public void FindDevices()
        {
            // Providers are fetched by index from 0 until the SDK returns a zero handle; the
            // provider identified as "primary" is skipped.
            uint i = 0;
            IntPtr dpHandle = IntPtr.Zero;
            
            dpHandle = RMSDK_API.deviceProvider_getProvider(i);
            while (dpHandle != IntPtr.Zero)
            {
                String dpIdentifier = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.deviceProvider_getIdentifier(dpHandle, buffer, ref size));
                if (dpIdentifier != "primary")
                {
                    FindDevices(dpHandle);
                }

                ++i;
                dpHandle = RMSDK_API.deviceProvider_getProvider(i);
            }
        }

        /// <summary>
        /// Device query at run time.
        /// </summary>
        public void FindDevices(IntPtr dpHandle)
        {
            // Walks devices by index until a zero handle; only "tethered" and "mobile" devices
            // have their partitions listed.
            uint i = 0;
            IntPtr deviceHandle = IntPtr.Zero;
            
            deviceHandle = RMSDK_API.deviceProvider_getDevice(dpHandle, i);
            while (deviceHandle != IntPtr.Zero)
            {
                String devType = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.device_getDeviceType(deviceHandle, buffer, ref size));
                if (devType == "tethered" || devType == "mobile")
                {
                    FindPartitions(deviceHandle);
                }

                ++i;
                deviceHandle = RMSDK_API.deviceProvider_getDevice(dpHandle, i);
            }
        }

        /// <summary>
        /// Raises DeviceAdded once per partition, so a device with two partitions raises it twice,
        /// each time with its own partition handle and the shared device handle.
        /// </summary>
        public void FindPartitions(IntPtr deviceHandle)
        {
            uint i = 0;
            IntPtr partitionHandle = IntPtr.Zero;

            partitionHandle = RMSDK_API.device_getPartition(deviceHandle, i);
            while (partitionHandle != IntPtr.Zero)
            {
                String devName = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.partition_getPartitionName(partitionHandle, buffer, ref size));
                String partitionType = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.partition_getPartitionType(partitionHandle, buffer, ref size));
                String rootUrl = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.partition_getRootURL(partitionHandle, buffer, ref size));
                // An empty partition name falls back to the device name, then to
                // ModelRes.STR_UNKNOWN.
                if (devName == "")
                {
                    devName = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.device_getDeviceName(deviceHandle, buffer, ref size));
                    if (devName == "") devName = ModelRes.STR_UNKNOWN;
                }

                DeviceAdded(this, new DeviceEventArgs(new DeviceVO("Device", devName, rootUrl, partitionHandle, deviceHandle)));

                ++i;
                partitionHandle = RMSDK_API.device_getPartition(deviceHandle, i);
            }
        }

        #endregion
    }
}
