using System.Collections.ObjectModel;

namespace DE.Model
{
    using DE.Model.VO;

    public class VendorDataProxy : DataProxy
    {
        private readonly ObservableCollection<VendorVO> _vendorList = new ObservableCollection<VendorVO>();

        /// <summary>
        /// The vendors known so far; the SDK names none.
        /// </summary>
        public ObservableCollection<VendorVO> VendorList
        {
            get { return _vendorList; }
        }
    }
}
