/*
 * Hosts the copy workflow's steps in one window: the progress, duplicate, authorizing and error
 * panels are ICopyDialog views, and ChangeCurrentDialog makes one of them current in both the view
 * model and the DialogFrame control. The OK and Cancel buttons do not act on a step themselves;
 * they raise NextButtonClicked and CancelButtonClicked for the host to handle, which can read
 * CurrentDialog to reach the active step. On load the window's system menu is removed, and Alt+F4
 * is swallowed so the keyboard cannot close it either.
 */
using DE.Model.Copy;
using DE.Model.VO;
using DE.ViewModel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DE.LocalResources;

namespace DE.View.Copy {
    // Copy Dialog will handle all copy related UI
    public partial class CopyDialog : Window {
        private const int GWL_STYLE = -16;    //Win32 index of the window's style
        private const int WS_SYSMENU = 0x80000;     //Win32 style flag for the System Menu

        /// <summary>
        /// Used together in Window_Loaded to read the current style, clear one bit and write it
        /// back.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Both events are raised with null event args, so handlers must not read from them.
        /// </summary>
        public event EventHandler NextButtonClicked;
        public event EventHandler CancelButtonClicked;

        public DE.ViewModel.CopyDialogViewModel ViewModel;

        /// <summary>
        /// Reads through to the view model, so it reflects the step last chosen by
        /// ChangeCurrentDialog.
        /// </summary>
        public ICopyDialog CurrentDialog {
            get {
                return ViewModel.CurrentDialog;
            }
        }

        public CopyDialog() {
            InitializeComponent();
            // The view model is created before DataContext is set, so bindings resolve against
            // this instance from the start.
            ViewModel = new DE.ViewModel.CopyDialogViewModel();
            this.DataContext = ViewModel;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            if (this.CancelButtonClicked != null) {
                this.CancelButtonClicked(this, null);
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e) {
            if (this.NextButtonClicked != null) {
                this.NextButtonClicked(this, null);
            }
        }

        public void ShowCopytoComputerProgressDialog() {
            ChangeCurrentDialog(this.CopytoComputerProgressDialog);
        }

        public void ShowCopytoDeviceProgressDialog() {
            ChangeCurrentDialog(this.CopytoDeviceProgressDialog);
        }

        public void ShowCopyDuplicateDialog() {
            // Skip is reset as the default on every showing, so a choice made for an earlier
            // duplicate does not carry over.
            this.CopyDuplicateDialog.RBSkip.IsChecked = true;
            ChangeCurrentDialog(this.CopyDuplicateDialog);
        }

        public void ShowCopyAuthorizingDialog() {
            ChangeCurrentDialog(this.CopyActivationWaitingDialog);
        }

        public void ShowCopyErrorDialog(List<CopyErrorVO> copyErrorList) {
            // The list is bound first, so the error panel already shows its rows when it becomes
            // current.
            this.CopyErrorDialog.ShowCopyErrorList (copyErrorList);
            ChangeCurrentDialog(this.CopyErrorDialog);
        }

        private void ChangeCurrentDialog(ICopyDialog currentDialog) {
            // Focus moves to the frame before the switch so the outgoing panel's focused control
            // does not keep focus.
            DialogFrame.Focus();    //give the focus to tabcontrol to get rid of default focus
            this.ViewModel.CurrentDialog = currentDialog;
            DialogFrame.SelectedItem = currentDialog;
            //give the focus to OK button to enable the Enter key as default action
            if (currentDialog.CanNext())
                OKBtn.Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // ANDing with the inverted WS_SYSMENU flag clears only that bit and keeps every other
            // style bit.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);   //Hide System Menu
        }

        private bool AltDown = false;   //workaround to disable the Alt+F4 key
        /// <summary>
        /// Alt combinations arrive through SystemKey; F4 pressed while AltDown is set is marked
        /// handled, so the window does not close.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt) {
                AltDown = true;
            }
            else if (e.SystemKey == Key.F4 && AltDown) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Releasing either Alt key clears the flag, so a later F4 alone is left alone.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e) {
            if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt) {
                AltDown = false;
            }
        }
    }
}
