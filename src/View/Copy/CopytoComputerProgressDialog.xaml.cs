/*
 * Shows progress while files copy to the computer. It has no Next action, and Cancel only sets
 * isCanceled on the workflow for the running copy to notice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DE.Model.Copy;
using DE.LocalResources;

namespace DE.View.Copy {
    /// <summary>
    /// Interaction logic for CopytoComputerProgressDialog.xaml
    /// </summary>
    public partial class CopytoComputerProgressDialog : UserControl, ICopyDialog {
        public event EventHandler UIStatusChanged;

        public CopytoComputerProgressDialog() {
            InitializeComponent();
        }

        public void Next(CopyWorkflow cw) {
        }

        public void Cancel(CopyWorkflow cw) {
            // Only raises the flag; the copy itself is not stopped here.
            cw.isCanceled = true;
        }

        public bool CanNext() {
            // False also keeps ChangeCurrentDialog from focusing the OK button for this step.
            return false;
        }

        public bool CanCancel() {
            return true;
        }

        public string NextButtonText() {
            return "";
        }

        public string AutomationText() {
            return CopyRes.STR_COPY_TO_COMPUTER;
        }
    }
}
