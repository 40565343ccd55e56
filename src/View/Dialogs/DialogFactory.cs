/*
 * Wraps MessageBox.Show so that each failure, confirmation or update notice in the program is a
 * single call, with its title and content taken from SystemDialogRes. Every public method goes
 * through the private Show, which defaults to one OK button and a warning icon. Only UnknownError,
 * ConfirmReturnBook and Update pick other buttons or icons. The two yes/no methods return true
 * just when the user answers Yes; the rest return nothing. Some texts are built with string.Format
 * over the resource; others append a file name or a numeric code after a blank line.
 */
using System.Windows;
using DE.LocalResources;
using DE.Model;

namespace DE.View.Dialogs
{
    /// <summary>
    /// The program's message boxes, each with its title and content from SystemDialogRes.
    /// </summary>
    public static class DialogFactory
    {
        /// <summary>
        /// MessageBox.Show takes content before title, the reverse of this method's parameter
        /// order, so callers always pass the title first.
        /// </summary>
        private static MessageBoxResult Show(string title, string content, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Warning)
        {
            return MessageBox.Show(content, title, buttons, image);
        }

        public static void AddInvalidTypeBook()
        {
            Show(SystemDialogRes.STR_ADDBOOKFAILED_TITLE, string.Format(SystemDialogRes.STR_ADDINVALIDTYPEBOOK_CONTENT, ""));
        }

        public static void AddInvalidNameBook(string fileName)
        {
            // The format gets an empty string as argument 0 and the file name as argument 1, so
            // the name lands wherever the resource text puts {1}.
            Show(SystemDialogRes.STR_ADDBOOKFAILED_TITLE, string.Format(SystemDialogRes.STR_ADDINVALIDNAMEBOOK_CONTENT, "", fileName));
        }

        public static void AddExistBook(string fileName)
        {
            Show(SystemDialogRes.STR_ADDEXISTBOOK_TITLE, string.Format(SystemDialogRes.STR_ADDEXISTBOOK_CONTENT, fileName));
        }

        public static void AddPasswordProtectedBook()
        {
            Show(SystemDialogRes.STR_ADDBOOKFAILED_TITLE, string.Format(SystemDialogRes.STR_UNSUPPORTPASSWORDPROTECTEDBOOK_CONTENT, ""));
        }

        public static void AddTransferLoanBook()
        {
            Show(SystemDialogRes.STR_ADDBOOKFAILED_TITLE, string.Format(SystemDialogRes.STR_TRANSFERLOANBOOK_CONTENT, ""));
        }

        public static void AddReturnedBook()
        {
            Show(SystemDialogRes.STR_ADDBOOKFAILED_TITLE, SystemDialogRes.STR_BOOKRETURNED_CONTENT);
        }

        public static void AddUserNotActivatedBook(string fileName)
        {
            // The file name sits on its own line, after a blank line below the resource text.
            Show(SystemDialogRes.STR_ADDBOOKFAILED_TITLE, SystemDialogRes.STR_USERNOTACTIVATEDBOOK_CONTENT + "\n\n" + fileName);
        }

        public static void AddErrorBook()
        {
            Show(SystemDialogRes.STR_ADDBOOKFAILED_TITLE, SystemDialogRes.STR_BOOKERROR_CONTENT);
        }

        public static void UnknownError(string message)
        {
            // The raw message follows a blank line under the generic text, and this dialog uses an
            // error icon instead of the default warning.
            Show(SystemDialogRes.STR_UNEXPECTED_ERROR_TITLE, SystemDialogRes.STR_UNEXPECTED_ERROR_CONTENT + "\n\n" + message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void OpenBookFailed()
        {
            Show(SystemDialogRes.STR_OPENBOOKFAILED_TITLE, SystemDialogRes.STR_OPENBOOKFAILED_CONTENT);
        }

        public static void GoToInvalidPage()
        {
            Show(SystemDialogRes.STR_GOTOINVALIDPAGE_TITLE, SystemDialogRes.STR_GOTOINVALIDPAGE_TITLE);
        }

        public static bool ConfirmReturnBook()
        {
            // Any answer other than MessageBoxResult.Yes gives false.
            return Show(SystemDialogRes.STR_RETURNBOOK_TITLE, SystemDialogRes.STR_RETURNBOOK_CONTENT, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static void ReturnError(RET_CODE ret)
        {
            // The RET_CODE is cast to int, so the dialog shows the numeric code through the
            // format's first placeholder, not the enum name.
            Show(SystemDialogRes.STR_RETURNERROR_TITLE, string.Format(SystemDialogRes.STR_NOTACTIVATEDRETURNERROR_CONTENT, (int)ret));
        }

        public static void FulfillError(string fileName, RET_CODE ret)
        {
            // Builds the content text, then " (#" with the code as an integer and ")", then a
            // blank line and the file name.
            Show(SystemDialogRes.STR_DOWNLOADERROR_TITLE, SystemDialogRes.STR_DOWNLOADERROR_CONTENT + " (#" + (int)ret + ")\n\n" + fileName);
        }

        /// <summary>
        /// True when the user asks for the download.
        /// </summary>
        public static bool Update(string currentVersion, string latestVersion)
        {
            // The current and latest version strings fill the format's placeholders 0 and 1, in
            // that order.
            return Show(SystemDialogRes.STR_UPDATE_TITLE, string.Format(SystemDialogRes.STR_UPDATE_CONTENT, currentVersion, latestVersion), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
        }
    }
}
