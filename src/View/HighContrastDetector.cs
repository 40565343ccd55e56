using System;
using System.Windows;
using DE.View.Events;

namespace DE.View
{
    public enum HIGH_CONTRAST_STATUS
    {
        NONE,
        BLACK,
        WHITE
    }

    /// <summary>
    /// Tells whether Windows runs a high-contrast theme, dark or light, and when that changes.
    /// </summary>
    public class HighContrastDetector
    {
        private static readonly HighContrastDetector _instance = new HighContrastDetector();

        public static HighContrastDetector Instance { get { return _instance; } }

        public event EventHandler<HighContrastEventArgs> HighContrastStatusChanged;

        private HighContrastDetector()
        {
            SystemParameters.StaticPropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "HighContrast" && HighContrastStatusChanged != null)
                {
                    HighContrastStatusChanged(this, new HighContrastEventArgs(Status));
                }
            };
        }

        /// <summary>
        /// A high-contrast theme whose window colour is dark is BLACK, else WHITE.
        /// </summary>
        public HIGH_CONTRAST_STATUS Status
        {
            get
            {
                if (!SystemParameters.HighContrast) return HIGH_CONTRAST_STATUS.NONE;
                System.Windows.Media.Color window = SystemColors.WindowColor;
                return window.R + window.G + window.B < 3 * 128 ? HIGH_CONTRAST_STATUS.BLACK : HIGH_CONTRAST_STATUS.WHITE;
            }
        }
    }
}
