/*
 * Carries the native handle of one partition; handlers compare it with each place's Partition.
 */
using System;

namespace DE.Model.Events
{
    public class PartitionEventArgs : EventArgs
    {
        public IntPtr Partition { get; private set; }

        public PartitionEventArgs(IntPtr partition)
        {
            Partition = partition;
        }
    }
}
