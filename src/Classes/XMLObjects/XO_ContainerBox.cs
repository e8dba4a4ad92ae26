namespace BrivoTra.Classes.XMLObjects
{
    /// <summary>
    /// One container of the client: the prefix its parts share and how many parts it has.
    /// </summary>
    public class XO_ContainerBox
    {
        public string _Prefix;
        public int _Count;

        public XO_ContainerBox(string sPrefix, int nCount)
        {
            _Prefix = sPrefix;
            _Count = nCount;
        }
    }
}
