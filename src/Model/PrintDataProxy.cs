using System;

namespace DE.Model
{
    /// <summary>
    /// Holds the print job in PrintVO while one runs; nothing in the program starts printing yet,
    /// so PrintVO stays null.
    /// </summary>
    public class PrintDataProxy : DataProxy
    {
        public object PrintVO
        {
            get { return _data; }
        }

        public void HandleRMSDKMessage(MSG_TYPE msg, IntPtr param1, IntPtr param2)
        {
        }

        public void Dispose()
        {
            _data = null;
        }
    }
}
