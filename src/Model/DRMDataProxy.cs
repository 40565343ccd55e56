/*
 * Forwards loan returns and device activations to the SDK and returns its code unchanged; a loan
 * is identified by the book's library and record handles.
 */
using System;

namespace DE.Model
{
    using DE.Model.VO;

    public class DRMDataProxy : DataProxy
    {
        public RET_CODE ReturnLoan(BookRecordVO book)
        {
            return RMSDK_API.drm_returnLoan(book.LibHandle, book.Handle);
        }

        public RET_CODE ActivateDevice(IntPtr device)
        {
            return RMSDK_API.drm_activateDevice(device);
        }
    }
}
