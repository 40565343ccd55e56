namespace DE.Model.VO
{
    /// <summary>
    /// A book vendor; MainDataProxy only lists them.
    /// </summary>
    public class VendorVO
    {
    }
}
