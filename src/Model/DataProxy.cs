namespace DE.Model
{
    /// <summary>
    /// Base of the data proxies; each keeps the value object it serves in _data.
    /// </summary>
    public class DataProxy
    {
        protected object _data;
    }
}
