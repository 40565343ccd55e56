using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DE.Model
{
    using DE.Model.VO;
    using DE.Model.Utils;

    /// <summary>
    /// Adds a book of one library to another; the SDK copies the file into the target's folder.
    /// </summary>
    public class CopyDataProxy : DataProxy
    {
        /// <summary>
        /// RECORD_EXISTS when the target already holds a book of that file name.
        /// </summary>
        public RET_CODE CopyBook(BookRecordVO book, DeviceLibraryVO target)
        {
            return RMSDK_API.library_addRecord(target.Handle, Encoding.UTF8.GetBytes(book.Path), book.Type);
        }

        /// <summary>
        /// Copies the file into the target's folder under the first free name, and registers it
        /// there.
        /// </summary>
        public RET_CODE CopyBookAsDuplicate(BookRecordVO book, DeviceLibraryVO target)
        {
            string libPath = ModelUtils.GetRawPath(ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.library_getDocumentFolderURL(target.Handle, buffer, ref size)));
            string targetPath = ModelUtils.GetFreeBookPath(book.Path, libPath);
            try
            {
                File.Copy(book.Path, targetPath, false);
            }
            catch (Exception)
            {
                return RET_CODE.RET_ERROR;
            }

            RET_CODE ret = RMSDK_API.library_addRecord(target.Handle, Encoding.UTF8.GetBytes(targetPath), book.Type);
            if (ret != RET_CODE.SUCCESS) File.Delete(targetPath);
            return ret;
        }

        /// <summary>
        /// Removes the target's book of the same file name, then copies.
        /// </summary>
        public RET_CODE ReplaceBook(BookRecordVO book, DeviceLibraryVO target)
        {
            string fileName = ModelUtils.GetFileName(book.Path);
            BookRecordVO existing = target.BookList.FirstOrDefault(other => string.Equals(ModelUtils.GetFileName(other.Path), fileName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                MainDataProxy.Instance.RemoveBookRecord(target, existing);
            }
            return CopyBook(book, target);
        }
    }
}
