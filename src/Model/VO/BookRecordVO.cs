/*
 * Models one book for the bindings. A book built from a library record handle starts empty and is
 * filled in a fixed order: InitData reads its URL and type, SetMetaData its title, author and
 * publisher, LoadPermissionData asks the permission proxy, and SetTagList scans the library's
 * tags. The owning DeviceLibraryVO then derives IsPermissionError and IsBorrowed from
 * PermissionData and TagList. The Set* methods change values without raising PropertyChanged, so
 * each is paired with its Update* call or DispatchContentChangedEvent when the change should reach
 * the view. Status is worked out from the disk on each read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using DE.Model.Utils;

namespace DE.Model.VO
{
    public enum BOOK_STATUS_EXIST
    {
        EXIST,
        MISSING
    }

    public class BookStatus
    {
        public BOOK_STATUS_EXIST Exist { get; private set; }

        public BookStatus(BOOK_STATUS_EXIST exist)
        {
            Exist = exist;
        }
    }

    /// <summary>
    /// A book: a record of a library, or a file opened from outside the library (Handle zero).
    /// Set* methods read from the SDK; Update* methods tell the bindings.
    /// </summary>
    public class BookRecordVO : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private double _syncProgressPercentage;

        public IntPtr Handle { get; private set; }
        public IntPtr LibHandle { get; set; }
        public RECORD_TYPE Type { get; private set; }
        public string Path { get; private set; }
        public string Title { get; private set; }
        public string Author { get; private set; }
        public string Publisher { get; private set; }

        /// <summary>
        /// Handles of the tags the book is on.
        /// </summary>
        public List<IntPtr> TagList { get; private set; }

        /// <summary>
        /// The SDK's answer to whether the book may be opened here.
        /// </summary>
        public RET_CODE PermissionData { get; private set; }
        public bool IsPermissionError { get; set; }
        public bool IsBorrowed { get; set; }

        /// <summary>
        /// Checks the file on disk each time it is read, so it can turn MISSING with no event;
        /// bindings see the change only when DispatchContentChangedEvent runs.
        /// </summary>
        public BookStatus Status
        {
            get { return new BookStatus(ModelUtils.CheckFileExist(Path) ? BOOK_STATUS_EXIST.EXIST : BOOK_STATUS_EXIST.MISSING); }
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is the same.
        /// </summary>
        public double SyncProgressPercentage
        {
            get { return _syncProgressPercentage; }
            set
            {
                _syncProgressPercentage = value;
                OnPropertyChanged("SyncProgressPercentage");
            }
        }

        /// <summary>
        /// Path, Type, Title, Author and Publisher stay null or default until InitData and
        /// SetMetaData run.
        /// </summary>
        public BookRecordVO(IntPtr handle)
        {
            Handle = handle;
            TagList = new List<IntPtr>();
        }

        /// <summary>
        /// Handle stays IntPtr.Zero and Author and Publisher stay null; for example
        /// "C:\Books\Moby.epub" gives Type EPUB and Title "Moby".
        /// </summary>
        public BookRecordVO(string path)
        {
            Path = path;
            Type = ModelUtils.GetBookType(path);
            Title = System.IO.Path.GetFileNameWithoutExtension(path);
            TagList = new List<IntPtr>();
        }

        public void InitData()
        {
            // Turns the SDK's file URL into a local path and then a full path, so Status and the
            // reader both get a usable file path.
            Path = System.IO.Path.GetFullPath(ModelUtils.GetRawPath(ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.record_getURL(Handle, buffer, ref size))));
            Type = RMSDK_API.record_getType(Handle);
        }

        public void SetMetaData()
        {
            Title = GetMetadata("DC.title");
            Author = GetMetadata("DC.creator");
            Publisher = GetMetadata("DC.publisher");
        }

        public void LoadPermissionData()
        {
            // Only stores the SDK's code; IsPermissionError is set later from it by
            // DeviceLibraryVO.AssignBookPermissionState.
            PermissionData = MainDataProxy.Instance.PermissionDataProxy.CheckPermission(this);
        }

        public void UpdateMetaData()
        {
            OnPropertyChanged("Title");
            OnPropertyChanged("Author");
            OnPropertyChanged("Publisher");
        }

        public void SetTagList(IntPtr libHandle)
        {
            // Builds a new list so tags the book has left drop out; the library's tag count is
            // asked again on each pass of the loop.
            TagList = new List<IntPtr>();
            for (uint i = 0; i < RMSDK_API.library_getTagCount(libHandle); i++)
            {
                IntPtr tag = RMSDK_API.library_getTag(libHandle, i);
                if (RMSDK_API.tag_hasRecord(tag, Handle)) TagList.Add(tag);
            }
        }

        public void UpdateTagList()
        {
            OnPropertyChanged("TagList");
        }

        /// <summary>
        /// Tells the bindings that anything about the book may have changed.
        /// </summary>
        public void DispatchContentChangedEvent()
        {
            // An empty property name tells WPF bindings that every property changed, Status
            // included.
            OnPropertyChanged(string.Empty);
        }

        private string GetMetadata(string name)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            // The name is encoded once, because GetMutableString may call the lambda twice.
            return ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.record_getMetadata(Handle, nameBytes, buffer, ref size));
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
