/*
 * Holds the state of one book open in the reader. Handle, book and page count are fixed when it is
 * built, and CurrentPage raises PropertyChanged on every set.
 */
using System;
using System.ComponentModel;

namespace DE.Model.VO
{
    /// <summary>
    /// An open book in the SDK's reader and the page it shows, from 1.
    /// </summary>
    public class ReaderVO : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stays 1 until the SDK reports a page change.
        /// </summary>
        private int _currentPage = 1;

        public IntPtr Handle { get; private set; }
        public BookRecordVO Book { get; private set; }
        public int PageCount { get; private set; }

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                _currentPage = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("CurrentPage"));
            }
        }

        public ReaderVO(IntPtr handle, BookRecordVO book, int pageCount)
        {
            Handle = handle;
            Book = book;
            PageCount = pageCount;
        }
    }
}
