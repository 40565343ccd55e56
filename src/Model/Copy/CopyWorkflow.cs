/*
 * Copies books as a chain of steps queued on the copy dialog's dispatcher, one book per step, in
 * list order. Start queues CopyNext and then shows the dialog modally, so the steps run inside its
 * message loop. CopyNext may first activate the device, and then Copy adds the book; a name clash
 * stops the chain on the duplicate page until that page's Next calls SkipCopy, DuplicateCopy or
 * ReplaceCopy, which resume through Choose. Done records any failure, moves _index on and queues
 * CopyNext; after the last book the error page shows, or the dialog closes and the source library
 * becomes current again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using DE.LocalResources;
using DE.Model.VO;
using DE.Properties;
using DE.View.Copy;

namespace DE.Model.Copy {
    /// <summary>
    /// Copies books into a target library one at a time in the copy dialog: the progress page
    /// while copying, the duplicate page on a name clash, the authorizing page while a licensed
    /// book's device is activated, and the error page for the books that failed.
    /// </summary>
    public class CopyWorkflow {
        /// <summary>
        /// Read only at the start of each step, so a copy already in progress finishes first.
        /// </summary>
        public bool isCanceled = false;

        private readonly List<BookRecordVO> _books;
        private readonly DeviceLibraryVO _target;
        private readonly IntPtr _device;
        private readonly DeviceLibraryVO _source;
        private readonly List<CopyErrorVO> _errors = new List<CopyErrorVO>();
        private readonly CopyDialog _dialog = new CopyDialog();
        /// <summary>
        /// Position of the book in hand; it reaches _books.Count when all are done.
        /// </summary>
        private int _index = 0;

        /// <summary>
        /// The duplicate page's choice kept for all books; null while each clash is asked.
        /// </summary>
        private Func<BookRecordVO, DeviceLibraryVO, RET_CODE> _choiceForAll = null;

        /// <summary>
        /// books come from one library; device is zero when the target is the computer's library.
        /// </summary>
        public CopyWorkflow(List<BookRecordVO> books, DeviceLibraryVO target, IntPtr device) {
            _books = books;
            // Reading books[0] makes an empty list fail here.
            _source = MainDataProxy.Instance.ApplicationVO.FindDeviceLibrary(books[0].LibHandle);
            _target = target;
            _device = device;
        }

        public void Start() {
            _dialog.Owner = MainWindow.Instance;
            _dialog.Title = _device == IntPtr.Zero ? CopyRes.STR_COPY_TO_COMPUTER : CopyRes.STR_COPY_TO_DEVICE;
            _dialog.NextButtonClicked += (sender, e) => _dialog.CurrentDialog.Next(this);
            _dialog.CancelButtonClicked += (sender, e) => _dialog.CurrentDialog.Cancel(this);
            ShowProgress(_books[0]);
            // Queued before ShowDialog, which blocks until the dialog closes.
            Schedule(CopyNext);
            _dialog.ShowDialog();
        }

        public void SkipCopy(bool applyToAll) {
            // Skipping counts as success, so the book gets no error row.
            Choose((book, target) => RET_CODE.SUCCESS, applyToAll);
        }

        public void DuplicateCopy(bool applyToAll) {
            Choose(MainDataProxy.Instance.CopyDataProxy.CopyBookAsDuplicate, applyToAll);
        }

        public void ReplaceCopy(bool applyToAll) {
            Choose(MainDataProxy.Instance.CopyDataProxy.ReplaceBook, applyToAll);
        }

        public void CloseCopyWorkflow() {
            _dialog.Close();
            // Loading a device's library made it the current one; the copy started from _source.
            MainDataProxy.Instance.SetCurrentLibrary(_source);
        }

        private void Schedule(Action step) {
            // Background priority lets the dialog draw the page between two steps.
            _dialog.Dispatcher.BeginInvoke(DispatcherPriority.Background, step);
        }

        private void CopyNext() {
            if (isCanceled || _index == _books.Count) {
                if (_errors.Count > 0) {
                    _dialog.CopyErrorDialog.TitleText.Text = CopyRes.STR_COPY_ERROR;
                    _dialog.ShowCopyErrorDialog(_errors);
                }
                else
                    CloseCopyWorkflow();
                return;
            }

            BookRecordVO book = _books[_index];
            // Only copies to a device activate first, and only for books whose permission says the
            // user is not activated; the authorizing page shows before the next step activates.
            if (_device != IntPtr.Zero && book.PermissionData == RET_CODE.RET_RECORD_CORE_USER_NOT_ACTIVATED) {
                _dialog.ShowCopyAuthorizingDialog();
                Schedule(() => Copy(book, MainDataProxy.Instance.DRMDataProxy.ActivateDevice(_device)));
            }
            else {
                Copy(book, RET_CODE.SUCCESS);
            }
        }

        private void Copy(BookRecordVO book, RET_CODE activation) {
            ShowProgress(book);
            // A failed activation becomes the book's result, and nothing is copied.
            RET_CODE ret = activation != RET_CODE.SUCCESS ? activation : MainDataProxy.Instance.CopyDataProxy.CopyBook(book, _target);
            if (ret == RET_CODE.RECORD_EXISTS && _choiceForAll == null) {
                // The duplicate page's Next resumes through SkipCopy, DuplicateCopy or ReplaceCopy.
                _dialog.CopyDuplicateDialog.TitleText.Text = SystemDialogRes.STR_ADDEXISTBOOK_TITLE;
                _dialog.CopyDuplicateDialog.DescriptionText.Text = string.Format(SystemDialogRes.STR_ADDEXISTBOOK_CONTENT, book.Title);
                _dialog.ShowCopyDuplicateDialog();
                return;
            }
            // A choice kept for all answers later clashes without asking again.
            if (ret == RET_CODE.RECORD_EXISTS)
                ret = _choiceForAll(book, _target);
            Done(book, ret);
        }

        private void Choose(Func<BookRecordVO, DeviceLibraryVO, RET_CODE> choice, bool applyToAll) {
            if (applyToAll)
                _choiceForAll = choice;
            // Copy returned without calling Done, so _index still points at the clashing book.
            BookRecordVO book = _books[_index];
            ShowProgress(book);
            Done(book, choice(book, _target));
        }

        private void Done(BookRecordVO book, RET_CODE ret) {
            if (ret != RET_CODE.SUCCESS)
                _errors.Add(new CopyErrorVO(book.Title, Reason(ret)));
            _index++;
            Schedule(CopyNext);
        }

        /// <summary>
        /// For the third of four books, _index is 2, so the bar shows 50 and the text reads 3 of 4.
        /// </summary>
        private void ShowProgress(BookRecordVO book) {
            UserControl page;
            string title;
            if (_device == IntPtr.Zero) {
                _dialog.ShowCopytoComputerProgressDialog();
                page = _dialog.CopytoComputerProgressDialog;
                title = Resources.STR_COPYING0TOCOMPUTER;
            }
            else {
                _dialog.ShowCopytoDeviceProgressDialog();
                page = _dialog.CopytoDeviceProgressDialog;
                title = Resources.STR_COPYING0TODEVICE;
            }
            ((TextBlock)page.FindName("TitleText")).Text = string.Format(title, book.Title);
            ((ProgressBar)page.FindName("ProgressBar")).Value = 100.0 * _index / _books.Count;
            ((TextBlock)page.FindName("WaitingInfo")).Text = string.Format(Resources.STR_0OF1, _index + 1, _books.Count);
        }

        private static string Reason(RET_CODE ret) {
            switch (ret) {
                case RET_CODE.RECORD_EXISTS:
                    return SystemDialogRes.STR_ADDEXISTBOOK_TITLE;
                case RET_CODE.RET_RECORD_PASSWORD_PROTECTED:
                    // The password text is formatted with an empty book name and then trimmed.
                    return string.Format(SystemDialogRes.STR_UNSUPPORTPASSWORDPROTECTEDBOOK_CONTENT, "").Trim();
                case RET_CODE.RET_RECORD_CORE_USER_NOT_ACTIVATED:
                    return SystemDialogRes.STR_USERNOTACTIVATEDBOOK_CONTENT;
                // Any other code gets the general add-failed title.
                default:
                    return SystemDialogRes.STR_ADDBOOKFAILED_TITLE;
            }
        }
    }
}
