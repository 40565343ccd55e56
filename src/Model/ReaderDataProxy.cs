using System;
using System.Text;

namespace DE.Model
{
    using DE.Model.VO;
    using DE.Model.Events;

    /// <summary>
    /// Opens one book in the SDK's reader and follows its pages; ReaderVO is null until Init
    /// succeeds and again after Close.
    /// </summary>
    public class ReaderDataProxy : DataProxy
    {
        private readonly RECORD_TYPE _type;

        public event EventHandler<ReaderEventArgs> ReaderClosed;

        public ReaderVO ReaderVO
        {
            get { return (ReaderVO)_data; }
        }

        /// <summary>
        /// Kept after Close, so ReaderClosed listeners can still tell which book it was.
        /// </summary>
        public BookRecordVO CurrentBook { get; private set; }

        protected ReaderDataProxy(RECORD_TYPE type)
        {
            _type = type;
        }

        public bool Init(BookRecordVO book)
        {
            IntPtr reader = IntPtr.Zero;
            if (RMSDK_API.reader_open(Encoding.UTF8.GetBytes(book.Path), _type, ref reader) != RET_CODE.SUCCESS)
            {
                return false;
            }

            CurrentBook = book;
            _data = new ReaderVO(reader, book, RMSDK_API.reader_getPageCount(reader));
            return true;
        }

        /// <summary>
        /// False for a page out of range; the page shown changes when the SDK reports it.
        /// </summary>
        public bool GoToPage(int page)
        {
            return RMSDK_API.reader_goToPage(ReaderVO.Handle, page) == RET_CODE.SUCCESS;
        }

        public void HandleRMSDKMessage(MSG_TYPE msg, IntPtr param1, IntPtr param2)
        {
            if (msg == MSG_TYPE.READER_PAGE_CHANGED && param1 == ReaderVO.Handle)
            {
                ReaderVO.CurrentPage = param2.ToInt32();
            }
        }

        public void Close()
        {
            RMSDK_API.reader_close(ReaderVO.Handle);
            _data = null;
            if (ReaderClosed != null) ReaderClosed(this, new ReaderEventArgs(this));
        }
    }

    public class EpubReaderDataProxy : ReaderDataProxy
    {
        public EpubReaderDataProxy() : base(RECORD_TYPE.EPUB)
        {
        }
    }

    public class PdfReaderDataProxy : ReaderDataProxy
    {
        public PdfReaderDataProxy() : base(RECORD_TYPE.PDF)
        {
        }
    }
}
