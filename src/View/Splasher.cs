using System.Windows;

namespace DE.View
{
    /// <summary>
    /// Shows a splash window while a large library loads.
    /// </summary>
    public static class Splasher
    {
        public static Window Splash { get; set; }

        public static void ShowSplash()
        {
            if (Splash != null) Splash.Show();
        }
    }
}
