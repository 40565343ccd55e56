/*
 * Mirrors one SDK library for the view: its books, its user shelves and a recently read list.
 * UpdateBookList matches BookList to the SDK's records. It drops books whose handles are gone. It
 * builds each new BookRecordVO through InitData, SetMetaData, LoadPermissionData and SetTagList,
 * in that order, before AssignBookPermissionState. UpdateTagList rebuilds TagList with AddTag
 * followed by AddTagName. RemoveBook keeps BookList and RecentReadBookList in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DE.Model.Utils;

namespace DE.Model.VO
{
    /// <summary>
    /// A library the SDK has loaded: the primary one (Name null) or a device's.
    /// </summary>
    public class DeviceLibraryVO
    {
        public IntPtr Handle { get; private set; }
        public string Name { get; private set; }
        public ObservableCollection<BookRecordVO> BookList { get; private set; }
        public ObservableCollection<TagVO> TagList { get; private set; }

        /// <summary>
        /// Most recently read first.
        /// </summary>
        public List<BookRecordVO> RecentReadBookList { get; private set; }

        public BookRecordVO LastReadBook
        {
            get { return RecentReadBookList.FirstOrDefault(); }
        }

        public DeviceLibraryVO(IntPtr handle)
        {
            Handle = handle;
            string name = ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.library_getName(handle, buffer, ref size));
            // An empty name becomes null, which marks the primary library.
            Name = name == "" ? null : name;
            BookList = new ObservableCollection<BookRecordVO>();
            TagList = new ObservableCollection<TagVO>();
            RecentReadBookList = new List<BookRecordVO>();
        }

        /// <summary>
        /// Adds the SDK's records that the list lacks, as LIBRARY_RECORD_ADDED does, and drops the
        /// books whose records are gone.
        /// </summary>
        public void UpdateBookList()
        {
            // Reads all record handles once so the removal and addition passes compare against the
            // same snapshot.
            List<IntPtr> records = new List<IntPtr>();
            for (uint i = 0; i < RMSDK_API.library_getRecordCount(Handle); i++)
            {
                records.Add(RMSDK_API.library_getRecord(Handle, i));
            }

            // ToList takes a copy first, because RemoveBook changes BookList while it is being
            // enumerated.
            foreach (BookRecordVO gone in BookList.Where(book => !records.Contains(book.Handle)).ToList())
            {
                RemoveBook(gone);
            }

            // The Where runs lazily as books are added, so a handle listed twice yields one book:
            // the second lookup finds the one just added.
            foreach (IntPtr record in records.Where(record => FindBookRecord(record) == null))
            {
                // AssignBookPermissionState must come last, since it reads both PermissionData and
                // TagList.
                BookRecordVO book = new BookRecordVO(record);
                book.InitData();
                book.LibHandle = Handle;
                book.SetMetaData();
                book.LoadPermissionData();
                book.SetTagList(Handle);
                AssignBookPermissionState(book);
                BookList.Add(book);
            }
        }

        /// <summary>
        /// Reads the user's bookshelves; the built-in purchased and borrowed tags are left out.
        /// </summary>
        public void UpdateTagList()
        {
            // Both built-in tags are fetched once, before the loop compares every tag against
            // them.
            IntPtr purchasedTag = RMSDK_API.library_getPurchasedTag(Handle);
            IntPtr borrowedTag = RMSDK_API.library_getBorrowedTag(Handle);
            // Clearing replaces every TagVO, so TagVO references held elsewhere stop being in the
            // list.
            TagList.Clear();
            for (uint i = 0; i < RMSDK_API.library_getTagCount(Handle); i++)
            {
                IntPtr tag = RMSDK_API.library_getTag(Handle, i);
                if (tag != purchasedTag && tag != borrowedTag)
                {
                    // AddTag must come first, because AddTagName finds the TagVO through FindTag.
                    AddTag(tag);
                    AddTagName(tag);
                }
            }
        }

        public void UpdateBookTagList(BookRecordVO book)
        {
            book.SetTagList(Handle);
            book.UpdateTagList();
            AssignBookPermissionState(book);
        }

        public void AddTag(IntPtr tag)
        {
            TagList.Add(new TagVO(tag));
        }

        public void AddTagName(IntPtr tag)
        {
            TagVO tagVo = FindTag(tag);
            // FindTag returns null for a tag not yet added; Name and AutoName both start as the
            // SDK's name.
            tagVo.Name = tagVo.AutoName = GetTagName(tag);
        }

        public TagVO FindTag(IntPtr tag)
        {
            return TagList.FirstOrDefault(tagVo => tagVo.Handle == tag);
        }

        public string GetTagName(IntPtr tag)
        {
            return ModelUtils.GetMutableString((byte[] buffer, ref uint size) => RMSDK_API.tag_getName(tag, buffer, ref size));
        }

        public void DeleteTag(IntPtr tag)
        {
            // A tag not in the list gives FindTag null, and removing it leaves TagList unchanged.
            TagList.Remove(FindTag(tag));
        }

        public BookRecordVO FindBookRecord(IntPtr record)
        {
            return BookList.FirstOrDefault(book => book.Handle == record);
        }

        public void RemoveBook(BookRecordVO book)
        {
            // Also removes the book from the recent list, so LastReadBook never returns a book
            // that has been removed.
            BookList.Remove(book);
            RecentReadBookList.Remove(book);
        }

        /// <summary>
        /// A book the SDK won't open here is in permission error; one on the borrowed tag is a
        /// loan that can be returned.
        /// </summary>
        public void AssignBookPermissionState(BookRecordVO book)
        {
            book.IsPermissionError = book.PermissionData != RET_CODE.SUCCESS;
            // TagList must already be current; for that reason UpdateBookTagList calls SetTagList
            // before this.
            book.IsBorrowed = book.TagList.Contains(RMSDK_API.library_getBorrowedTag(Handle));
        }

        public void AddBookToRecentReadBookList(BookRecordVO book)
        {
            // Removing first keeps each book in the list once: with [A, B, C], reading B gives [B,
            // A, C].
            RecentReadBookList.Remove(book);
            RecentReadBookList.Insert(0, book);
        }
    }
}
