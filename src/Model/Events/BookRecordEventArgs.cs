/*
 * Carries a book record together with the library it belongs to for book events; both are set once
 * in the constructor.
 */
using System;
using DE.Model.VO;

namespace DE.Model.Events
{
    public class BookRecordEventArgs : EventArgs
    {
        public DeviceLibraryVO DeviceLibrary { get; private set; }
        public BookRecordVO Book { get; private set; }

        public BookRecordEventArgs(DeviceLibraryVO deviceLibrary, BookRecordVO book)
        {
            DeviceLibrary = deviceLibrary;
            Book = book;
        }
    }
}
