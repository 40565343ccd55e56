/*
 * Shows a book record's details in a window whose controls change with the book's state, and
 * handles the user's actions on it. The constructor builds a view model from the record and makes
 * it the data context. It then hides buttons and reshapes the layout for an open, missing or
 * permission-blocked book. The window follows a shared high-contrast detector by swapping its
 * resource dictionary, and unhooks from it and cleans up the view model when it closes. Choosing
 * to read raises ClosedToReadBook with the book and then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DE.ViewModel;
using DE.Model;
using DE.View.Events;
using DE.Model.Events;
using DE.Model.VO;
using DE.Model.Utils;

namespace DE.View
{
    /// <summary>
    /// ItemInfoView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ItemInfoView : Window
    {
        /// <summary>
        /// Raised only from readBtn_Click while the book is not open, carrying the view model's
        /// book, just before the window closes.
        /// </summary>
        public event EventHandler<ItemInfoViewCloseEventArgs> ClosedToReadBook;
        private ItemInfoViewModel _viewModel;
        private HighContrastDetector _highContrastDetector = HighContrastDetector.Instance;
        private bool isBookOpen = false;

        public ItemInfoView(BookRecordVO book, bool isBookOpen, bool isBorrowed)
        {
            InitializeComponent();
            _viewModel = new ItemInfoViewModel(book);
            this.DataContext = _viewModel;

            this.isBookOpen = isBookOpen;
            if (isBookOpen || _viewModel.IsPermissionError)
            {
                hideReadBtn();
            }
            
            // For a missing book, the middle row takes MediumGrid's height, the permission row
            // shrinks to zero and the bottom grid collapses, so only the missing notice is shown.
            if(book.Status.Exist == BOOK_STATUS_EXIST.MISSING)
            {
                hideReadBtn();
                LocationBtn.IsEnabled = false;
                LocationBtn.Visibility = Visibility.Hidden;
                BookMissingGrid.Visibility = Visibility.Visible;
                MediumGridRow.Height = new GridLength(MediumGrid.Height);
                PermissionGridRow.Height = new GridLength(0);
                BottomGrid.Visibility = Visibility.Collapsed;
            }

            // Exactly one of the two permission grids stays visible: the error grid on a
            // permission error, the detail grid otherwise.
            if (_viewModel.IsPermissionError)
            {
                PermissionDetailGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                PermissionErrorGrid.Visibility = Visibility.Collapsed;
            }

            UpdateHighContrast();
            // This handler is removed in Window_Closed, so the detector keeps no reference to a
            // closed window.
            _highContrastDetector.HighContrastStatusChanged += HighContrastChanged;

            // Hide ReReturnButton    
            if (isBorrowed && !isBookOpen)
                this.returnBtn.Visibility = Visibility.Visible;
            else
                this.returnBtn.Visibility = Visibility.Hidden;
        }

        private void hideReadBtn()
        {
            readBtn.IsEnabled = false;
            readBtn.Visibility = Visibility.Hidden;
        }

        private void HighContrastChanged(object sender, HighContrastEventArgs e)
        {
            UpdateHighContrast();
        }
        
        private void UpdateHighContrast()
        {
            // The whole Resources dictionary is replaced on each call; if Status matches none of
            // the cases, the new dictionary gets no Source.
            ResourceDictionary theme = new ResourceDictionary();
            switch (this._highContrastDetector.Status)
            {
                case HIGH_CONTRAST_STATUS.NONE:
                    theme.Source = new Uri("View\\Resources\\ItemInfoViewResourcesNormal.xaml", UriKind.Relative);
                    break;
                case HIGH_CONTRAST_STATUS.BLACK:
                    theme.Source = new Uri("View\\Resources\\ItemInfoViewResourcesHCBlack.xaml", UriKind.Relative);
                    break;
                case HIGH_CONTRAST_STATUS.WHITE:
                    theme.Source = new Uri("View\\Resources\\ItemInfoViewResourcesHCWhite.xaml", UriKind.Relative);
                    break;
            }
            this.Resources = theme;
        }
        
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _highContrastDetector.HighContrastStatusChanged -= HighContrastChanged;
            _viewModel.CleanUp();
        }

        private void navBtn_Click(object sender, RoutedEventArgs e)
        {
            // The /select switch makes Explorer open the folder with the file highlighted; the
            // quotes keep a path with spaces as one argument.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + locationLabel.Text + "\"");
        }
        
        private void readBtn_Click(object sender, RoutedEventArgs e)
        {
            // With the book already open the click does nothing; the constructor has also hidden
            // and disabled the button in that case.
            if(isBookOpen)
            {
            }
            else
            {
                if (ClosedToReadBook != null)
                {
                    ItemInfoViewCloseEventArgs evt = new ItemInfoViewCloseEventArgs(_viewModel.Book);
                    // Handlers run before Close, while the window is still open.
                    ClosedToReadBook.Invoke(this, evt);
                }
                Close();
            }           
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void locationLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting the whole path on focus makes it easy to copy.
            locationLabel.Select(0, locationLabel.Text.Length);
        }

        private void returnBtn_Click(object sender, RoutedEventArgs e)
        {
            // The window closes first, then the command runs with no parameter and no target.
            this.Close();
            Commands.ReturnBorrowedItem.Execute(null, null);
        }
    }
}
