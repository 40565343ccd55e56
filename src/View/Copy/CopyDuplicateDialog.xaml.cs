/*
 * Lets the user choose what happens to a file that already exists at the destination: keep both,
 * replace or skip. Next reads the radio buttons and the apply-to-all box and passes the choice to
 * the CopyWorkflow; Cancel ends the workflow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DE.Model.Copy;
using DE.LocalResources;

namespace DE.View.Copy {
    /// <summary>
    /// Interaction logic for CopyDuplicateDialog.xaml
    /// </summary>
    public partial class CopyDuplicateDialog : UserControl, ICopyDialog {
        public event EventHandler UIStatusChanged;

        public CopyDuplicateDialog() {
            InitializeComponent();
        }

        public void Next(CopyWorkflow cw) {
            // An indeterminate (null) check box counts as checked, so ApplyToAll is false only
            // when the box is explicitly unchecked.
            bool ApplyToAll = CBForAll.IsChecked == null || (bool)CBForAll.IsChecked;
            // Only the first checked option in this order is acted on; with none checked, Next
            // makes no call on the workflow.
            if (RBDuplicate.IsChecked != null && (bool)RBDuplicate.IsChecked) {
                cw.DuplicateCopy(ApplyToAll);
            }
            else if (RBReplace.IsChecked != null && (bool)RBReplace.IsChecked) {
                cw.ReplaceCopy(ApplyToAll);
            }
            else if (RBSkip.IsChecked != null && (bool)RBSkip.IsChecked) {
                cw.SkipCopy(ApplyToAll);
            }
        }

        public void Cancel(CopyWorkflow cw) {
            cw.CloseCopyWorkflow();
        }

        public bool CanNext() {
            return true;
        }

        public bool CanCancel() {
            return true;
        }

        public string NextButtonText() {
            return Properties.Resources.STR_CONTINUE;
        }

        public string AutomationText() {
            return CopyRes.STR_SKIP_FILE;
        }
    }
}
