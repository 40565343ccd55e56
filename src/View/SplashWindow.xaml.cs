using System;
using System.Windows;

namespace DE.View
{
    /// <summary>
    /// Drawn first; then the main window, whose library load is the slow part, is shown and the
    /// splash closes.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            App.window.Show();
            Close();
        }
    }
}
