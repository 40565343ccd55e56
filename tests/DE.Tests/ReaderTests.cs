/*
 * Opens books through MainDataProxy's reader and submits ACSM files for fulfilment. It checks the
 * page count, the starting page and the codes returned when a request is refused.
 */
using DE.Model;
using Xunit;

namespace DE.Tests
{
    public class ReaderTests
    {
        public ReaderTests()
        {
            Sdk.Start();
        }

        [Fact]
        public void BookOpenedFromAPathHasItsPageCount()
        {
            string pdf = Sdk.File("Three Pages.pdf", "%PDF-1.4 << /Type /Pages /Count 3 >> << /Type /Page >> << /Type/Page >> << /Type /Page >>");
            // A readable PDF gives a non-null result, and the reader starts on page 1 of 3.
            Assert.NotNull(MainDataProxy.Instance.InitReaderWithBookPath(pdf));
            Assert.Equal(3, MainDataProxy.Instance.MainReaderDataProxy.ReaderVO.PageCount);
            Assert.Equal(1, MainDataProxy.Instance.MainReaderDataProxy.ReaderVO.CurrentPage);

            // A licensed EPUB and a file of an unsupported type both give null.
            Assert.Null(MainDataProxy.Instance.InitReaderWithBookPath(Sdk.File("Locked.epub", "META-INF/rights.xml")));
            Assert.Null(MainDataProxy.Instance.InitReaderWithBookPath(Sdk.File("notes.txt", "text")));
        }

        [Fact]
        public void FulfilmentIsRefusedWithoutActivation()
        {
            FulfillmentDataProxy fulfillment = MainDataProxy.Instance.FulfillmentDataProxy;
            // With no activated user, a well-formed token is refused with the not-activated code;
            // a file that is not a token gets the invalid-ACSM code.
            Assert.Equal(RET_CODE.RET_RECORD_CORE_USER_NOT_ACTIVATED, fulfillment.Fulfill(Sdk.File("book.acsm", "<fulfillmentToken><operatorURL/></fulfillmentToken>")));
            Assert.Equal(RET_CODE.RET_FULFILLMENT_INVALID_ACSM, fulfillment.Fulfill(Sdk.File("other.acsm", "<html/>")));
        }
    }
}
