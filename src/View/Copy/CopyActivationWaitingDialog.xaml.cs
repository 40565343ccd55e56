/*
 * Acts as the copy dialog step shown while activation runs. Next does nothing, and its button
 * stays disabled with empty text. Cancel stays enabled.
 */
using System;
using System.Windows.Controls;
using DE.Model.Copy;
using DE.LocalResources;

namespace DE.View.Copy {
    /// <summary>
    /// Shown while the target device of a licensed book is activated.
    /// </summary>
    public partial class CopyActivationWaitingDialog : UserControl, ICopyDialog {
        public event EventHandler UIStatusChanged;

        public CopyActivationWaitingDialog() {
            InitializeComponent();
        }

        public void Next(CopyWorkflow cw) {
        }

        public void Cancel(CopyWorkflow cw) {
            // Stops nothing itself; it only sets the workflow's flag.
            cw.isCanceled = true;
        }

        public bool CanNext() {
            return false;
        }

        public bool CanCancel() {
            return true;
        }

        public string NextButtonText() {
            return "";
        }

        public string AutomationText() {
            return CopyRes.STR_COPY_TO_DEVICE;
        }
    }
}
