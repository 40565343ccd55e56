/*
 * Carries the reader proxy that a reader event concerns; it is set only in the constructor.
 */
using System;

namespace DE.Model.Events
{
    public class ReaderEventArgs : EventArgs
    {
        public ReaderDataProxy Reader { get; private set; }

        public ReaderEventArgs(ReaderDataProxy reader)
        {
            Reader = reader;
        }
    }
}
