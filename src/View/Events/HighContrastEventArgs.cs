/*
 * Event data that holds one HIGH_CONTRAST_STATUS, set once in the constructor and only readable
 * afterwards.
 */
using System;

namespace DE.View.Events
{
    public class HighContrastEventArgs : EventArgs
    {
        public HIGH_CONTRAST_STATUS Status { get; private set; }

        public HighContrastEventArgs(HIGH_CONTRAST_STATUS status)
        {
            Status = status;
        }
    }
}
