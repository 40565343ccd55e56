using System;

namespace DE.Model.Copy {
    /// <summary>
    /// A page of the copy dialog: what its buttons do and show.
    /// </summary>
    public interface ICopyDialog {
        event EventHandler UIStatusChanged;

        void Next(CopyWorkflow cw);

        void Cancel(CopyWorkflow cw);

        bool CanNext();

        bool CanCancel();

        string NextButtonText();

        string AutomationText();
    }
}
