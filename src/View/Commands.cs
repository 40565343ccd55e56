using System.Windows.Input;

namespace DE.View
{
    public static class Commands
    {
        /// <summary>
        /// Returns the selected borrowed book; bound in MainWindow.
        /// </summary>
        public static readonly RoutedCommand ReturnBorrowedItem = new RoutedCommand("ReturnBorrowedItem", typeof(Commands));
    }
}
