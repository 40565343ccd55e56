namespace DE.Model
{
    using DE.Model.VO;

    public class PermissionDataProxy : DataProxy
    {
        /// <summary>
        /// SUCCESS when the book may be opened here, else why not.
        /// </summary>
        public RET_CODE CheckPermission(BookRecordVO book)
        {
            return RMSDK_API.record_checkPermission(book.Handle);
        }
    }
}
