/*
 * Exposes the active copy-dialog page's button texts and enabled states for binding, forwarding
 * each query to the current ICopyDialog. The cancel text is a fixed resource. Whenever the page
 * changes, or the page reports a UI status change, one PropertyChanged with an empty name tells
 * WPF to re-read every property.
 */
using System;
using System.ComponentModel;
using DE.LocalResources;
using DE.Model.Copy;

namespace DE.ViewModel {
    /// <summary>
    /// The copy dialog's current page and what its two buttons show.
    /// </summary>
    public class CopyDialogViewModel : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private ICopyDialog _currentDialog;

        public ICopyDialog CurrentDialog {
            get {
                return _currentDialog;
            }
            set {
                // Unhooks the old page, so its later status changes no longer refresh this view
                // model.
                if (_currentDialog != null)
                    _currentDialog.UIStatusChanged -= CurrentDialog_UIStatusChanged;
                _currentDialog = value;
                _currentDialog.UIStatusChanged += CurrentDialog_UIStatusChanged;
                // Every button property follows the page.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        public string NextText {
            get { return _currentDialog == null ? "" : _currentDialog.NextButtonText(); }
        }

        public bool CanNext {
            get { return _currentDialog != null && _currentDialog.CanNext(); }
        }

        public string CancelText {
            get { return SystemDialogRes.STR_CANCEL_BTN; }
        }

        public bool CanCancel {
            get { return _currentDialog != null && _currentDialog.CanCancel(); }
        }

        private void CurrentDialog_UIStatusChanged(object sender, EventArgs e) {
            // Assigning the same page again reruns the setter: the handler is unsubscribed and
            // resubscribed, and the all-properties notification is raised.
            CurrentDialog = _currentDialog;
        }
    }
}
