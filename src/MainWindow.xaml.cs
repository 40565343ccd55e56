/*
 * Runs the main window: it gives MainDataProxy a device list shared by the place list and the copy
 * target box, and subscribes to the proxy's events, passing each through OnUI so that handlers run
 * on the window's thread. On load it opens the computer's library and caches it under zero, then
 * finds devices and starts a cloud sync, and then handles any queued vouchers and any book given
 * to open. Choosing a place loads that partition's library once and caches it; choosing a shelf
 * filters the current book view by tag handle. Shelf and book buttons call the SDK or the proxies,
 * and the lists change back through the proxy events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using DE.Model;
using DE.Model.Copy;
using DE.Model.Utils;
using DE.Model.VO;
using DE.View;
using DE.View.Dialogs;
using DE.ViewModel.Dialogs;

namespace DE
{
    /// <summary>
    /// The library: the computer's and the devices' libraries, their bookshelves and books, and
    /// the reader over them.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Results of CheckForUpdate; perform acts only on UPDATE_AVAILABLE, so UPDATE_NONE and
        /// UPDATE_UNKNOWN both leave the user unprompted.
        /// </summary>
        private const int UPDATE_AVAILABLE = 1;
        private const int UPDATE_NONE = 0;
        private const int UPDATE_UNKNOWN = -1;

        /// <summary>
        /// Set by the constructor to the window being built; CopyWorkflow reads it to own its
        /// dialog.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// .acsm files waiting for fulfilment, first one first; fulfillmentCount is the size of
        /// the whole batch.
        /// </summary>
        public List<string> fnames = new List<string>();
        /// <summary>
        /// Fulfill never changes it, so whoever queues vouchers must raise it as well; with 3 in
        /// the batch and 2 still queued, the status reads 2 of 3.
        /// </summary>
        public int fulfillmentCount = 0;

        /// <summary>
        /// A book file to open outside the library; "" for none.
        /// </summary>
        public string BookToOpenPath = "";

        public PreferencesDataProxy _settings = PreferencesDataProxy.Instance;

        /// <summary>
        /// The library of each partition shown, once loaded; the computer's is under zero.
        /// </summary>
        private readonly Dictionary<IntPtr, DeviceLibraryVO> _partitionLibraries = new Dictionary<IntPtr, DeviceLibraryVO>();
        /// <summary>
        /// Open web view windows by URL; both methods that touch it run on the application's
        /// dispatcher, so it is used only from that thread.
        /// </summary>
        private static readonly Dictionary<string, Window> _webViews = new Dictionary<string, Window>();
        /// <summary>
        /// Filled by CheckForUpdate and read by perform, which must therefore run after it.
        /// </summary>
        private string _latestVersion;
        private string _downloadLink;

        /// <summary>
        /// Subscribes before Window_Loaded loads anything, so the first library and device messages
        /// already reach the lists.
        /// </summary>
        public MainWindow()
        {
            // Creates the named controls used below, so it must come first.
            InitializeComponent();
            Instance = this;

            // The SDK raises device messages on its own thread; the rest arrive on this one.
            MainDataProxy proxy = MainDataProxy.Instance;
            proxy.DeviceList = new ObservableCollection<DeviceVO>();
            // Both controls show the same collection, so a place that is added or removed changes
            // in both at once.
            PlaceList.ItemsSource = CopyTargetBox.ItemsSource = proxy.DeviceList;
            // OnUI calls the handler at once on the window's thread and otherwise queues it there.
            proxy.LibraryLoaded += (sender, e) => OnUI(() => ShowLibrary(e.DeviceLibrary));
            proxy.BookRecordAdded += (sender, e) => OnUI(() => BookListView.ScrollIntoView(e.Book));
            // The list shown is the library's own BookList, which the proxy has already updated.
            proxy.BookRecordRemoved += (sender, e) => { };
            proxy.ReaderClosed += (sender, e) => OnUI(() => ReadingView.Visibility = Visibility.Collapsed);
            // Every tag event redraws the whole shelf list rather than changing a single row.
            proxy.TagAdded += (sender, e) => OnUI(ShelfList.Items.Refresh);
            proxy.TagChanged += (sender, e) => OnUI(ShelfList.Items.Refresh);
            proxy.TagRemoved += (sender, e) => OnUI(ShelfList.Items.Refresh);
            proxy.DeviceAdded += (sender, e) => OnUI(() => AddPlace(e.Device));
            // Removing a device drops every place whose Device matches, that is, all of its
            // partitions; removing a partition drops only the place with that partition handle.
            proxy.DeviceRemoved += (sender, e) => OnUI(() => RemovePlaces(place => place.Device == e.Device.Device));
            proxy.PartitionRemoved += (sender, e) => OnUI(() => RemovePlaces(place => place.Partition == e.Partition));
        }

        #region start

        /// <summary>
        /// The order matters: the computer's library is cached before its row is selected, so the
        /// selection finds it without loading it; devices are found after the row is inserted at 0,
        /// so they follow it; vouchers and a pending book wait until the libraries are set up.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MainDataProxy proxy = MainDataProxy.Instance;
            bool loaded = proxy.LoadLibrary();
            if (loaded)
            {
                _partitionLibraries[IntPtr.Zero] = proxy.GetPrimaryLibrary();
                proxy.DeviceList.Insert(0, new DeviceVO("Computer", Properties.Resources.STR_COMPUTER, "", IntPtr.Zero, IntPtr.Zero));
                // Setting the index raises PlaceList_SelectionChanged, which makes the computer's
                // library current.
                PlaceList.SelectedIndex = 0;
            }
            proxy.FindDevices();
            // Without a loaded library there is nothing to sync.
            if (loaded) proxy.CloudSyncDataProxy.Sync(proxy.GetPrimaryLibrary());

            // Vouchers or a book path set before the window loaded are handled only now.
            if (fnames.Count > 0) Fulfill();
            if (BookToOpenPath != "") OpenBookWithoutLibrary(BookToOpenPath);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The proxy is cleaned up before Shutdown ends the application, web view windows
            // included.
            MainDataProxy.Instance.CleanUp();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// UPDATE_AVAILABLE when the update-info file names a newer version than this one,
        /// UPDATE_UNKNOWN when it can't be read. The file holds the version, then the download
        /// link; lines starting with # are comments.
        /// </summary>
        public int CheckForUpdate()
        {
            try
            {
                // A relative UpdateInfoURL resolves against the program folder, so update.txt
                // means that file inside it; an absolute URL replaces the base entirely.
                Uri infoUri = new Uri(new Uri(AppDomain.CurrentDomain.BaseDirectory), _settings.UpdateInfoURL);
                // Trimming removes the carriage return of CRLF lines; blank lines and lines
                // starting with # are dropped before indexing.
                string[] lines = new WebClient().DownloadString(infoUri).Split('\n')
                    .Select(line => line.Trim()).Where(line => line != "" && !line.StartsWith("#")).ToArray();
                _latestVersion = lines[0];
                _downloadLink = lines[1];
                // Versions compare by component, so 2.10 is newer than 2.9 even though it sorts
                // lower as text.
                return new Version(_latestVersion) > Assembly.GetExecutingAssembly().GetName().Version ? UPDATE_AVAILABLE : UPDATE_NONE;
            }
            catch (Exception ex)
            {
                // A failed download, fewer than two lines or an unparsable version all end here as
                // UPDATE_UNKNOWN.
                Console.WriteLine(ex.Message);
                return UPDATE_UNKNOWN;
            }
        }

        /// <summary>
        /// Shows the running version with three components, such as 1.2.3, and opens the download
        /// link through the shell only if the user accepts.
        /// </summary>
        public void perform(int status)
        {
            if (status == UPDATE_AVAILABLE &&
                DialogFactory.Update(Assembly.GetExecutingAssembly().GetName().Version.ToString(3), _latestVersion))
            {
                Process.Start(_downloadLink);
            }
        }

        /// <summary>
        /// May be called from another thread.
        /// </summary>
        public void BringtoFront()
        {
            // Queues the work on the window's dispatcher and returns at once, so callers on other
            // threads never block.
            Dispatcher.BeginInvoke(new Action(delegate()
            {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                // Setting and then clearing Topmost raises the window above the others without
                // leaving it pinned on top.
                Topmost = true;
                Topmost = false;
            }));
        }

        /// <summary>
        /// Fulfils the first voucher of fnames, then the next in a later turn of the dispatcher, so
        /// that vouchers added meanwhile join the batch.
        /// </summary>
        public void Fulfill()
        {
            // An empty queue clears the status text; this also ends the chain below once the last
            // voucher is done.
            if (fnames.Count == 0)
            {
                StatusText.Text = "";
                return;
            }

            string acsmPath = fnames[0];
            // The position counts the vouchers already done: with a batch of 4 and all 4 still
            // queued, this shows 1 of 4.
            StatusText.Text = string.Format(Properties.Resources.STR_FULFILLING0, ModelUtils.GetFileName(acsmPath)) + "  " +
                string.Format(Properties.Resources.STR_0OF1, fulfillmentCount - fnames.Count + 1, fulfillmentCount);
            // Background priority lets the status text draw before the fulfilment call runs on
            // this thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate()
            {
                RET_CODE ret = MainDataProxy.Instance.FulfillmentDataProxy.Fulfill(acsmPath);
                if (ret != RET_CODE.SUCCESS) DialogFactory.FulfillError(ModelUtils.GetFileName(acsmPath), ret);
                // The voucher leaves the queue whether or not it succeeded, so a failing voucher
                // can't stall the batch.
                fnames.Remove(acsmPath);
                // Each next voucher starts from a new dispatcher turn, so the stack does not grow
                // with the batch.
                Fulfill();
            }));
        }

        #endregion

        #region reader

        public void OpenBookWithoutLibrary(string bookPath)
        {
            // Cleared first, so the path is not opened a second time.
            BookToOpenPath = "";
            CloseReader();
            // A null result means the book couldn't be opened; Open gets true here and false in
            // Read.
            if (MainDataProxy.Instance.InitReaderWithBookPath(bookPath) != null)
                ReadingView.Open(true);
            else
                DialogFactory.OpenBookFailed();
        }

        private void Read(BookRecordVO book)
        {
            if (book == null) return;
            // Any open book is closed before another reader starts.
            CloseReader();
            if (MainDataProxy.Instance.InitReader(book))
                ReadingView.Open(false);
            else
                DialogFactory.OpenBookFailed();
        }

        private void CloseReader()
        {
            ReaderDataProxy reader = MainDataProxy.Instance.MainReaderDataProxy;
            // Closes only when a reader proxy exists and holds an open book.
            if (reader != null && reader.ReaderVO != null) reader.Close();
        }

        public static void CreateNewWebView(string url)
        {
            // Static and marshalled to the application's dispatcher, so it may be called from any
            // thread; the window's Closed handler drops its entry.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate()
            {
                Window view = new Window { Title = url, Content = new WebBrowser { Source = new Uri(url) } };
                _webViews[url] = view;
                view.Closed += delegate { _webViews.Remove(url); };
                view.Show();
            }));
        }

        public static void RemoveWebView(string url)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate()
            {
                Window view;
                // An unknown or already closed URL does nothing.
                if (_webViews.TryGetValue(url, out view)) view.Close();
            }));
        }

        #endregion

        #region libraries and devices

        private void OnUI(Action action)
        {
            // Runs synchronously on the window's thread; calls from other threads are queued in
            // order and return at once.
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.BeginInvoke(action);
        }

        private void ShowLibrary(DeviceLibraryVO library)
        {
            // The lists show the library's own collections, so later proxy updates appear without
            // rebinding.
            BookListView.ItemsSource = library.BookList;
            ShelfList.ItemsSource = library.TagList;
            // The new source has its own default view, so the shelf filter must be set again.
            FilterBooks();
        }

        /// <summary>
        /// Places are matched by partition handle, so a second report of the same partition adds
        /// nothing.
        /// </summary>
        private void AddPlace(DeviceVO device)
        {
            // FindDevices and the SDK's watcher may both report a device.
            if (!MainDataProxy.Instance.DeviceList.Any(place => place.Partition == device.Partition))
                MainDataProxy.Instance.DeviceList.Add(device);
        }

        private void RemovePlaces(Func<DeviceVO, bool> match)
        {
            // ToList copies the matches first, because removing from the collection while
            // enumerating it would throw.
            foreach (DeviceVO place in MainDataProxy.Instance.DeviceList.Where(match).ToList())
            {
                DeviceLibraryVO library;
                // If the removed place's library is the current one, the first row is selected
                // before the place goes.
                if (_partitionLibraries.TryGetValue(place.Partition, out library) && library == MainDataProxy.Instance.CurrentLibrary)
                    PlaceList.SelectedIndex = 0;
                // Dropping the cache entry means a reattached partition is loaded afresh.
                _partitionLibraries.Remove(place.Partition);
                MainDataProxy.Instance.DeviceList.Remove(place);
            }
        }

        /// <summary>
        /// Loads a partition's library the first time; null when the SDK can't.
        /// </summary>
        private DeviceLibraryVO LibraryOf(DeviceVO place)
        {
            DeviceLibraryVO library;
            // Only successful loads are cached, so a null result is tried again on the next
            // selection.
            if (!_partitionLibraries.TryGetValue(place.Partition, out library))
            {
                IntPtr libHandle = IntPtr.Zero;
                // The return code is unused; success is judged only by whether FindDeviceLibrary
                // knows the handle.
                RMSDK_API.library_load(place.Partition, ref libHandle);
                library = MainDataProxy.Instance.ApplicationVO.FindDeviceLibrary(libHandle);
                if (library != null) _partitionLibraries[place.Partition] = library;
            }
            return library;
        }

        private void PlaceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DeviceVO place = PlaceList.SelectedItem as DeviceVO;
            // No selected place, or no library for it, leaves the current library as it was.
            DeviceLibraryVO library = place == null ? null : LibraryOf(place);
            if (library != null) MainDataProxy.Instance.SelectDeviceLibrary(library);
        }

        #endregion

        #region bookshelves

        private TagVO SelectedShelf
        {
            get { return ShelfList.SelectedItem as TagVO; }
        }

        /// <summary>
        /// Sets the filter on the default view of the shown book list; with no shelf the filter is
        /// removed and every book shows, otherwise a book passes only when its TagList holds the
        /// shelf's handle.
        /// </summary>
        private void FilterBooks()
        {
            TagVO shelf = SelectedShelf;
            ICollectionView books = CollectionViewSource.GetDefaultView(BookListView.ItemsSource);
            if (books != null)
                books.Filter = shelf == null ? null : new Predicate<object>(book => ((BookRecordVO)book).TagList.Contains(shelf.Handle));
        }

        private void ShelfList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FilterBooks();
        }

        private void AllItemsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises ShelfList_SelectionChanged, which removes the filter.
            ShelfList.SelectedItem = null;
        }

        private void NewShelfBtn_Click(object sender, RoutedEventArgs e)
        {
            string name = ShelfNameBox.Text.Trim();
            // A blank name becomes the untitled shelf name; the new shelf appears through the
            // TagAdded event.
            RMSDK_API.library_addTag(MainDataProxy.Instance.CurrentLibrary.Handle, Encoding.UTF8.GetBytes(name == "" ? Properties.Resources.STR_UNTITLEDBOOKSHELF : name));
        }

        private void RenameShelfBtn_Click(object sender, RoutedEventArgs e)
        {
            string name = ShelfNameBox.Text.Trim();
            // Needs a selected shelf and a non-blank name; otherwise nothing is sent.
            if (SelectedShelf != null && name != "")
                RMSDK_API.library_renameTag(MainDataProxy.Instance.CurrentLibrary.Handle, SelectedShelf.Handle, Encoding.UTF8.GetBytes(name));
        }

        private void RemoveShelfBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedShelf != null)
                RMSDK_API.library_removeTag(MainDataProxy.Instance.CurrentLibrary.Handle, SelectedShelf.Handle);
        }

        private void PutOnShelfBtn_Click(object sender, RoutedEventArgs e)
        {
            TagVO shelf = ShelfTargetBox.SelectedItem as TagVO;
            if (shelf == null) return;
            // Each book is tagged in its own library, taken from its LibHandle.
            foreach (BookRecordVO book in SelectedBooks)
                RMSDK_API.tag_addRecord(book.LibHandle, shelf.Handle, book.Handle);
            // Setting the filter again re-evaluates each book against its new tags.
            FilterBooks();
        }

        #endregion

        #region books

        private BookRecordVO SelectedBook
        {
            get { return BookListView.SelectedItem as BookRecordVO; }
        }

        private List<BookRecordVO> SelectedBooks
        {
            // A copy of the selection, so loops that remove books are not disturbed as the list
            // changes.
            get { return BookListView.SelectedItems.Cast<BookRecordVO>().ToList(); }
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = "ePub, PDF|*.epub;*.pdf" };
            if (dialog.ShowDialog(this) != true) return;

            MainDataProxy proxy = MainDataProxy.Instance;
            // The static flag is raised only for the span of this loop.
            AddBookDialogViewModel.isShowDialog = true;
            // Files always go to the primary library, whichever place is shown.
            foreach (string file in dialog.FileNames)
                proxy.AddBookRecord(proxy.GetPrimaryLibrary(), file);
            AddBookDialogViewModel.isShowDialog = false;
        }

        private void RemoveBtn_Click(object sender, RoutedEventArgs e)
        {
            // Removes from the current library, the one the book list shows.
            foreach (BookRecordVO book in SelectedBooks)
                MainDataProxy.Instance.RemoveBookRecord(MainDataProxy.Instance.CurrentLibrary, book);
        }

        private void ReadBtn_Click(object sender, RoutedEventArgs e)
        {
            Read(SelectedBook);
        }

        private void InfoBtn_Click(object sender, RoutedEventArgs e)
        {
            BookRecordVO book = SelectedBook;
            if (book == null) return;
            ItemInfoView info = new ItemInfoView(book, false, book.IsBorrowed) { Owner = this };
            // Lets the info dialog open the book in the reader when it closes that way.
            info.ClosedToReadBook += (s, args) => Read(args.Book);
            info.ShowDialog();
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            DeviceVO place = CopyTargetBox.SelectedItem as DeviceVO;
            List<BookRecordVO> books = SelectedBooks;
            // No target place or no selected books means no copy; CopyWorkflow needs at least one
            // book, and LibraryOf may load the target library here.
            DeviceLibraryVO target = place == null || books.Count == 0 ? null : LibraryOf(place);
            if (target != null) new CopyWorkflow(books, target, place.Device).Start();
        }

        private void ReturnBorrowedItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled only for a selected borrowed book.
            e.CanExecute = SelectedBook != null && SelectedBook.IsBorrowed;
        }

        private void ReturnBorrowedItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            BookRecordVO book = SelectedBook;
            // Nothing is returned without a selected book and the user's confirmation.
            if (book == null || !DialogFactory.ConfirmReturnBook()) return;
            RET_CODE ret = MainDataProxy.Instance.DRMDataProxy.ReturnLoan(book);
            if (ret != RET_CODE.SUCCESS) DialogFactory.ReturnError(ret);
        }

        #endregion
    }
}
