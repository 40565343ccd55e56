/*
 * Exercises the primary library through MainDataProxy, CopyDataProxy, DRMDataProxy and direct
 * RMSDK_API calls. The tests cover adding and removing books, copying under clashing names,
 * refusing protected or licensed files, marking loans, and managing bookshelves. Each test first
 * gets the library through PrimaryLibrary, which loads partition 0 and registers it with the
 * application once. Book files are written outside the library with Sdk.File. Tests find their own
 * books by title, since the library folder is shared by every test in the run. After each change,
 * UpdateBookList or UpdateTagList is called before the list is read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DE.Model;
using DE.Model.Utils;
using DE.Model.VO;
using Xunit;

namespace DE.Tests
{
    public class LibraryTests
    {
        public LibraryTests()
        {
            Sdk.Start();
        }

        /// <summary>
        /// The primary library as LIBRARY_LOADED registers it.
        /// </summary>
        private static DeviceLibraryVO PrimaryLibrary()
        {
            IntPtr libHandle = IntPtr.Zero;
            // Partition 0 is the one treated here as the primary library.
            Assert.Equal(RET_CODE.SUCCESS, RMSDK_API.library_load(0, ref libHandle));
            ApplicationVO application = MainDataProxy.Instance.ApplicationVO;
            // Adds the library only if it is absent, so repeated calls across tests do not
            // register it twice. The lookup after it returns the registered instance, whichever
            // call created it.
            if (application.FindDeviceLibrary(libHandle) == null) application.DeviceLibraryList.Add(new DeviceLibraryVO(libHandle));
            DeviceLibraryVO library = application.FindDeviceLibrary(libHandle);
            // Refreshes the book list so that files already in the library folder, including ones
            // a test wrote there directly, appear.
            library.UpdateBookList();
            return library;
        }

        private static RET_CODE Add(DeviceLibraryVO library, string path)
        {
            // Skips MainDataProxy so the test sees the raw RET_CODE. The path goes in as UTF-8
            // bytes, and the record type comes from the extension.
            return RMSDK_API.library_addRecord(library.Handle, Encoding.UTF8.GetBytes(path), ModelUtils.GetBookType(path));
        }

        [Fact]
        public void AddedBookAppearsWithItsTitle()
        {
            DeviceLibraryVO library = PrimaryLibrary();
            // The count is taken before the add, so the check below holds however many books
            // earlier tests left behind.
            int count = ModelUtils.GetBookCount();

            Assert.True(MainDataProxy.Instance.AddBookRecord(library, Sdk.File("Alice in Wonderland.epub", "chapter one")));
            library.UpdateBookList();
            BookRecordVO book = library.BookList.Single(b => b.Title == "Alice in Wonderland");
            Assert.Equal(RECORD_TYPE.EPUB, book.Type);
            // The book's path is inside the library folder, not the outside file's path, so adding
            // copies the file in.
            Assert.Equal(Path.Combine(Sdk.Library, "Alice in Wonderland.epub"), book.Path);
            Assert.Equal(count + 1, ModelUtils.GetBookCount());
        }

        [Fact]
        public void RemovedBookLeavesTheListAndTheFolder()
        {
            DeviceLibraryVO library = PrimaryLibrary();
            Assert.Equal(RET_CODE.SUCCESS, Add(library, Sdk.File("Removed.pdf", "%PDF-1.4")));
            library.UpdateBookList();
            BookRecordVO book = library.BookList.Single(b => b.Title == "Removed");

            MainDataProxy.Instance.RemoveBookRecord(library, book);
            library.UpdateBookList();
            Assert.DoesNotContain(book, library.BookList);
            // Removal deletes the file from disk as well as the record.
            Assert.False(File.Exists(book.Path));
        }

        [Fact]
        public void CopyOntoATakenNameDuplicatesUnderAFreeNameOrReplaces()
        {
            DeviceLibraryVO library = PrimaryLibrary();
            CopyDataProxy copy = MainDataProxy.Instance.CopyDataProxy;
            BookRecordVO book = new BookRecordVO(Sdk.File("Copied.epub", "text"));
            Assert.Equal(RET_CODE.SUCCESS, copy.CopyBook(book, library));
            // A second plain copy under the same name is refused with RECORD_EXISTS.
            Assert.Equal(RET_CODE.RECORD_EXISTS, copy.CopyBook(book, library));

            Assert.Equal(RET_CODE.SUCCESS, copy.CopyBookAsDuplicate(book, library));
            // Each duplicate adds " copy" to the title, giving "Copied copy" and then "Copied copy
            // copy".
            Assert.Equal(RET_CODE.SUCCESS, copy.CopyBookAsDuplicate(book, library));
            library.UpdateBookList();
            // Filtering on the prefix and sorting keeps other tests' books and list order out of
            // the comparison.
            Assert.Equal(new[] { "Copied", "Copied copy", "Copied copy copy" }, library.BookList.Select(b => b.Title).Where(t => t.StartsWith("Copied")).OrderBy(t => t));

            BookRecordVO first = library.BookList.Single(b => b.Title == "Copied");
            // Replacing removes the old record, checked by reference below, and leaves exactly one
            // book titled Copied.
            Assert.Equal(RET_CODE.SUCCESS, copy.ReplaceBook(book, library));
            library.UpdateBookList();
            Assert.DoesNotContain(first, library.BookList);
            Assert.Single(library.BookList, b => b.Title == "Copied");
        }

        [Fact]
        public void AddRefusesTakenNamesPasswordsAndLicensedBooks()
        {
            DeviceLibraryVO library = PrimaryLibrary();
            string twice = Sdk.File("Twice.pdf", "%PDF-1.4 /Type /Page");
            Assert.Equal(RET_CODE.SUCCESS, Add(library, twice));
            // Adding the same outside file a second time is refused.
            Assert.Equal(RET_CODE.RECORD_EXISTS, Add(library, twice));
            // The encrypted PDF gets the password code, while the PDF and the EPUB with license
            // markers get the not-activated code.
            Assert.Equal(RET_CODE.RET_RECORD_PASSWORD_PROTECTED, Add(library, Sdk.File("Locked.pdf", "%PDF-1.4 /Encrypt 5 0 R /Filter /Standard")));
            Assert.Equal(RET_CODE.RET_RECORD_CORE_USER_NOT_ACTIVATED, Add(library, Sdk.File("Licensed.pdf", "%PDF-1.4 /Encrypt << /Filter /EBX_HANDLER >>")));
            Assert.Equal(RET_CODE.RET_RECORD_CORE_USER_NOT_ACTIVATED, Add(library, Sdk.File("Licensed.epub", "PK mimetype META-INF/rights.xml")));
            // A refused licensed EPUB leaves no file behind in the library folder.
            Assert.False(File.Exists(Path.Combine(Sdk.Library, "Licensed.epub")));
        }

        [Fact]
        public void LoanFoundInTheFolderIsBorrowedAndItsReturnRefused()
        {
            // The files are written straight into the library folder before PrimaryLibrary
            // refreshes, so these books are found by scanning, not added.
            File.WriteAllText(Path.Combine(Sdk.Library, "Loan.epub"), "PK META-INF/rights.xml loan");
            File.WriteAllText(Path.Combine(Sdk.Library, "Bought.epub"), "PK META-INF/rights.xml");
            DeviceLibraryVO library = PrimaryLibrary();
            BookRecordVO loan = library.BookList.Single(b => b.Title == "Loan");
            Assert.True(loan.IsBorrowed);
            Assert.True(loan.IsPermissionError);
            // Returning the loan is refused with the not-activated code.
            Assert.Equal(RET_CODE.RET_RECORD_CORE_USER_NOT_ACTIVATED, MainDataProxy.Instance.DRMDataProxy.ReturnLoan(loan));
            // The bought copy differs only by lacking the trailing "loan" text, and it is not
            // marked borrowed.
            Assert.False(library.BookList.Single(b => b.Title == "Bought").IsBorrowed);
        }

        [Fact]
        public void BookshelfIsAddedFilledRenamedAndRemoved()
        {
            DeviceLibraryVO library = PrimaryLibrary();
            Assert.Equal(RET_CODE.SUCCESS, Add(library, Sdk.File("Shelved.epub", "text")));
            library.UpdateBookList();
            BookRecordVO book = library.BookList.Single(b => b.Title == "Shelved");

            // Shelves are tags. The name goes in as UTF-8, and the tag list must be refreshed
            // before the new tag's handle can be found.
            RMSDK_API.library_addTag(library.Handle, Encoding.UTF8.GetBytes("Poems"));
            library.UpdateTagList();
            TagVO shelf = library.TagList.Single(tag => tag.Name == "Poems");
            RMSDK_API.tag_addRecord(library.Handle, shelf.Handle, book.Handle);
            // Tag membership is refreshed per book, so this call is needed before book.TagList
            // holds the shelf.
            library.UpdateBookTagList(book);
            Assert.Equal(new[] { shelf.Handle }, book.TagList);

            // A non-ASCII name checks that the name survives the UTF-8 round trip through rename
            // and GetTagName.
            RMSDK_API.library_renameTag(library.Handle, shelf.Handle, Encoding.UTF8.GetBytes("詩集"));
            Assert.Equal("詩集", library.GetTagName(shelf.Handle));

            RMSDK_API.library_removeTag(library.Handle, shelf.Handle);
            library.UpdateTagList();
            // Empty means no shelf is left at all, so this relies on no other test leaving a tag
            // behind.
            Assert.Empty(library.TagList);
        }
    }
}
