/*
 * Turns a BookRecordVO into the strings the item-info window shows. It adds localized labels,
 * fallbacks for a missing author or publisher, and a permission or loan message.
 */
using DE.LocalResources;
using DE.Model.VO;

namespace DE.ViewModel
{
    /// <summary>
    /// What the item-info window shows of a book.
    /// </summary>
    public class ItemInfoViewModel
    {
        public BookRecordVO Book { get; private set; }

        public ItemInfoViewModel(BookRecordVO book)
        {
            Book = book;
        }

        public string Title { get { return Book.Title; } }
        /// <summary>
        /// A null or empty author becomes the unknown-author text, so the result is always the
        /// label, a space, then a name or the fallback.
        /// </summary>
        public string Author { get { return Properties.Resources.STR_AUTHOR + " " + (string.IsNullOrEmpty(Book.Author) ? Properties.Resources.STR_AUTHOR_UNKNOWN : Book.Author); } }
        public string Publisher { get { return Properties.Resources.STR_PUBLISHER + " " + (string.IsNullOrEmpty(Book.Publisher) ? Properties.Resources.STR_PUBLISHER_UNKNOWN : Book.Publisher); } }
        public string Location { get { return Book.Path; } }
        public bool IsPermissionError { get { return Book.IsPermissionError; } }

        /// <summary>
        /// Why the book can't be opened here, or whether it is a loan.
        /// </summary>
        public string PermissionText
        {
            get
            {
                // A book without a permission error shows the loan text when it is borrowed, and
                // an empty string otherwise.
                if (!IsPermissionError) return Book.IsBorrowed ? Properties.Resources.STR_LOAN : "";
                // Password protection gets its own message with the book title filled in; every
                // other permission error shows the not-activated text.
                return Book.PermissionData == Model.RET_CODE.RET_RECORD_PASSWORD_PROTECTED ?
                    string.Format(SystemDialogRes.STR_UNSUPPORTPASSWORDPROTECTEDBOOK_CONTENT, Book.Title) :
                    SystemDialogRes.STR_USERNOTACTIVATEDBOOK_CONTENT;
            }
        }

        public void CleanUp()
        {
            // Releases the book reference. Every display property reads Book, so they give values
            // only before this call.
            Book = null;
        }
    }
}
