/*
 * Event data that holds one BookRecordVO, set once in the constructor and only readable
 * afterwards.
 */
using System;
using DE.Model.VO;

namespace DE.View.Events
{
    public class ItemInfoViewCloseEventArgs : EventArgs
    {
        public BookRecordVO Book { get; private set; }

        public ItemInfoViewCloseEventArgs(BookRecordVO book)
        {
            Book = book;
        }
    }
}
