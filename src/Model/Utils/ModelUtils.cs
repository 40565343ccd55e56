using System;
using System.IO;
using System.Linq;
using System.Text;

using DE.LocalResources;

namespace DE.Model.Utils
{
    public enum FILE_TYPE
    {
        UNKNOWN,
        ACSM,
        EPUB,
        PDF
    }

    /// <summary>
    /// A string getter of RMSDK_API with its handles bound.
    /// </summary>
    public delegate RET_CODE MutableStringGetter(byte[] buffer, ref uint size);

    public static class ModelUtils
    {
        /// <summary>
        /// Windows' MAX_PATH, which counts the closing NUL.
        /// </summary>
        private const int MAX_PATH = 260;
        private const string INVALID_NAME_CHARS = "\\/:*?\"<>|";

        public static FILE_TYPE GetFileType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".acsm": return FILE_TYPE.ACSM;
                case ".epub": return FILE_TYPE.EPUB;
                case ".pdf": return FILE_TYPE.PDF;
                default: return FILE_TYPE.UNKNOWN;
            }
        }

        public static RECORD_TYPE GetBookType(string path)
        {
            switch (GetFileType(path))
            {
                case FILE_TYPE.EPUB: return RECORD_TYPE.EPUB;
                case FILE_TYPE.PDF: return RECORD_TYPE.PDF;
                default: return RECORD_TYPE.UNKNOWN;
            }
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        /// <summary>
        /// A file URL as a local path; a folder's trailing separator stays.
        /// </summary>
        public static string GetRawPath(string url)
        {
            return new Uri(url).LocalPath;
        }

        /// <summary>
        /// Asks with a small buffer first and again with one of the whole length when the SDK
        /// reports a longer string.
        /// </summary>
        public static string GetMutableString(MutableStringGetter getter)
        {
            byte[] buffer = new byte[256];
            uint size = (uint)buffer.Length;
            getter(buffer, ref size);
            if (size > buffer.Length)
            {
                buffer = new byte[size];
                getter(buffer, ref size);
            }
            return Encoding.UTF8.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length));
        }

        /// <summary>
        /// False for a name holding a character Windows refuses in file names, or one that makes
        /// the path in libPath too long.
        /// </summary>
        public static bool CheckFileValid(string fileName, string libPath)
        {
            return !fileName.Any(c => c < ' ' || INVALID_NAME_CHARS.IndexOf(c) >= 0) &&
                (libPath + fileName).Length < MAX_PATH;
        }

        public static bool CheckFileExist(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// The book's path in libPath under the first free name.
        /// </summary>
        public static string GetFreeBookPath(string bookPath, string libPath)
        {
            // Extension length including the dot: ".epub" is 5, any other type is treated as
            // ".pdf" with 4.
            int typeLenth = GetBookType(bookPath) == RECORD_TYPE.EPUB ? 5 : 4;
            string namePostfix = bookPath.Substring(bookPath.Length - typeLenth, typeLenth);
            string targetPath = libPath + GetFileName(bookPath);
            // Each clash inserts the copy suffix before the extension again, so with suffix "
            // copy", "a.pdf" becomes "a copy.pdf", then "a copy copy.pdf", until a free name is
            // found.
            while (CheckFileExist(targetPath))
            {
                targetPath = targetPath.Substring(0, targetPath.Length - typeLenth) +
                    ModelRes.STR_COPYFILESUFFIX + namePostfix;
            }
            return targetPath;
        }

        /// <summary>
        /// Counts the book files in the primary library's folder.
        /// </summary>
        public static int GetBookCount()
        {
            string libPath = GetRawPath(GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.library_getDocumentFolderURL(IntPtr.Zero, buffer, ref size)));
            if (!Directory.Exists(libPath)) return 0;
            return Directory.GetFiles(libPath).Count(file => GetBookType(file) != RECORD_TYPE.UNKNOWN);
        }
    }
}
