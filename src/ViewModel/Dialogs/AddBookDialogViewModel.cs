namespace DE.ViewModel.Dialogs
{
    public class AddBookDialogViewModel
    {
        /// <summary>
        /// True while the user adds books through the add-book dialog, so that a book already in
        /// the library is reported.
        /// </summary>
        public static bool isShowDialog = false;
    }
}
