/*
 * Event data that passes a string array of arguments to event handlers.
 */
using System;

namespace DE
{
    public class ArgumentsReceivedEventArgs : EventArgs
    {
        private string[] _args;

        public ArgumentsReceivedEventArgs(string[] args)
        {
            _args = args;
        }

        public string[] Args
        {
            // Returns the stored array itself, so a handler's changes show up for every other
            // reader.
            get { return _args; }
        }
    }
}
