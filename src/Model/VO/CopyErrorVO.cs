namespace DE.Model.VO
{
    /// <summary>
    /// A book that could not be copied, and why; shown on the copy dialog's error page.
    /// </summary>
    public class CopyErrorVO
    {
        public string BookName { get; private set; }
        public string Reason { get; private set; }

        public CopyErrorVO(string bookName, string reason)
        {
            BookName = bookName;
            Reason = reason;
        }
    }
}
