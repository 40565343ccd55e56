using System;

namespace DE.Model.VO
{
    /// <summary>
    /// A bookshelf of a library.
    /// </summary>
    public class TagVO
    {
        public IntPtr Handle { get; private set; }
        public string Name { get; set; }
        public string AutoName { get; set; }

        public TagVO(IntPtr handle)
        {
            Handle = handle;
        }
    }
}
