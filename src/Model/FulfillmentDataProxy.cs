using System;
using System.Text;

namespace DE.Model
{
    /// <summary>
    /// Turns an .acsm voucher into its book in the primary library through the licence server.
    /// </summary>
    public class FulfillmentDataProxy : DataProxy
    {
        public RET_CODE Fulfill(string acsmPath)
        {
            return RMSDK_API.fulfillment_fulfill(IntPtr.Zero, Encoding.UTF8.GetBytes(acsmPath));
        }
    }
}
