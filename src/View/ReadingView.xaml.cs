/*
 * Code-behind for the reader screen. It works on the ReaderDataProxy held by MainDataProxy and
 * turns button clicks into page moves on it. It also runs a small go-to-page popup. Open rebinds
 * the view to the reader's current ReaderVO and shows it. Every page request goes through
 * ReaderDataProxy.GoToPage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DE.Model;
using DE.View.Dialogs;

namespace DE.View
{
    /// <summary>
    /// Shows the book open in MainDataProxy's reader; its DataContext is the reader's ReaderVO.
    /// </summary>
    public partial class ReadingView : UserControl
    {
        public ReadingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looked up on each access rather than cached, so the view always acts on whatever reader
        /// MainDataProxy holds at that moment.
        /// </summary>
        private ReaderDataProxy Reader
        {
            get { return MainDataProxy.Instance.MainReaderDataProxy; }
        }

        /// <summary>
        /// A book opened from outside the library can be copied into it.
        /// </summary>
        public void Open(bool fromOutside)
        {
            // Rebinding here picks up the ReaderVO of the book the reader now holds.
            DataContext = Reader.ReaderVO;
            CopyToLibraryBtn.Visibility = fromOutside ? Visibility.Visible : Visibility.Collapsed;
            Visibility = Visibility.Visible;
        }

        public void CloseOverlay()
        {
            GoToPageOverlay.IsOpen = false;
        }

        private void LibraryBtn_Click(object sender, RoutedEventArgs e)
        {
            // Shuts the go-to-page popup first, so it is not left open after the reader closes.
            CloseOverlay();
            // ReaderClosed brings the library back.
            Reader.Close();
        }

        private void CopyToLibraryBtn_Click(object sender, RoutedEventArgs e)
        {
            MainDataProxy proxy = MainDataProxy.Instance;
            string copyPath = proxy.CopyBookToLibrary(Reader.CurrentBook.Path);
            // An empty path means the copy did not happen. The button is hidden only when both the
            // copy and the record add succeed, so after a failure it stays for another try.
            if (copyPath != "" && proxy.AddBookRecord(proxy.GetPrimaryLibrary(), copyPath))
            {
                CopyToLibraryBtn.Visibility = Visibility.Collapsed;
            }
        }

        private void PreviousBtn_Click(object sender, RoutedEventArgs e)
        {
            // Steps one page back from the current page; limits are left to
            // ReaderDataProxy.GoToPage.
            Reader.GoToPage(Reader.ReaderVO.CurrentPage - 1);
        }

        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            Reader.GoToPage(Reader.ReaderVO.CurrentPage + 1);
        }

        private void PageBtn_Click(object sender, RoutedEventArgs e)
        {
            // Fills the box with the current page and selects all of it, so typing replaces it at
            // once.
            PageBox.Text = Reader.ReaderVO.CurrentPage.ToString();
            GoToPageOverlay.IsOpen = true;
            PageBox.Focus();
            PageBox.SelectAll();
        }

        private void PageBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) GoToPage();
            else if (e.Key == Key.Escape) CloseOverlay();
        }

        private void GoToPageBtn_Click(object sender, RoutedEventArgs e)
        {
            GoToPage();
        }

        private void GoToPage()
        {
            int page;
            CloseOverlay();
            // The popup closes before the entry is checked. A non-number such as "abc" fails
            // TryParse and never reaches GoToPage. A number goes to GoToPage, and a false result
            // from it also brings up the invalid-page dialog.
            if (!int.TryParse(PageBox.Text, out page) || !Reader.GoToPage(page))
            {
                DialogFactory.GoToInvalidPage();
            }
        }
    }
}
