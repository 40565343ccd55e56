/*
 * Tests ModelUtils helpers and BookRecordVO status with no call to Sdk.Start. They cover extension
 * mapping, file-name checks, file-URL conversion, the two-call buffer pattern for strings, and
 * detecting a missing file.
 */
using System;
using System.Text;
using DE.Model;
using DE.Model.Utils;
using DE.Model.VO;
using Xunit;

namespace DE.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void FileTypesFollowTheExtensionInAnyCase()
        {
            // Extension matching ignores case. An ACSM maps to a file type but to no book record
            // type.
            Assert.Equal(FILE_TYPE.ACSM, ModelUtils.GetFileType(@"C:\books\voucher.ACSM"));
            Assert.Equal(FILE_TYPE.UNKNOWN, ModelUtils.GetFileType("notes.txt"));
            Assert.Equal(RECORD_TYPE.EPUB, ModelUtils.GetBookType("a.Epub"));
            Assert.Equal(RECORD_TYPE.PDF, ModelUtils.GetBookType("a.pdf"));
            Assert.Equal(RECORD_TYPE.UNKNOWN, ModelUtils.GetBookType("a.acsm"));
        }

        [Fact]
        public void FileNameCheckRefusesWindowsCharactersAndLongPaths()
        {
            Assert.True(ModelUtils.CheckFileValid("a book.epub", @"C:\lib\"));
            Assert.False(ModelUtils.CheckFileValid("a?book.epub", @"C:\lib\"));
            Assert.False(ModelUtils.CheckFileValid("a:book.epub", @"C:\lib\"));
            // Every character here is allowed, so this 255-character name under the folder is
            // refused for length alone.
            Assert.False(ModelUtils.CheckFileValid(new string('a', 250) + ".epub", @"C:\lib\"));
        }

        [Fact]
        public void RawPathKeepsTheTrailingSeparator()
        {
            // The %20 is decoded to a space and the trailing slash is kept.
            Assert.Equal("/tmp/my books/", ModelUtils.GetRawPath("file:///tmp/my%20books/"));
        }

        [Fact]
        public void MutableStringAsksAgainWithTheWholeLength()
        {
            byte[] whole = Encoding.UTF8.GetBytes(new string('x', 300) + "書");
            int calls = 0;
            // The fake getter copies what fits and reports the full size: 300 one-byte characters
            // plus one three-byte character make 303 bytes. Two calls prove the first buffer was
            // too small and the second asked with the whole length.
            string text = ModelUtils.GetMutableString((byte[] buffer, ref uint size) =>
            {
                calls++;
                Array.Copy(whole, buffer, Math.Min(buffer.Length, whole.Length));
                size = (uint)whole.Length;
                return RET_CODE.SUCCESS;
            });
            Assert.Equal(2, calls);
            Assert.Equal(new string('x', 300) + "書", text);
        }

        [Fact]
        public void BookWhoseFileIsGoneIsMissing()
        {
            // The test assembly's own file exists, so it serves as a present book path.
            Assert.Equal(BOOK_STATUS_EXIST.EXIST, new BookRecordVO(typeof(UtilsTests).Assembly.Location).Status.Exist);
            Assert.Equal(BOOK_STATUS_EXIST.MISSING, new BookRecordVO("/no/such/book.epub").Status.Exist);
        }
    }
}
