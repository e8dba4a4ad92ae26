/*
 * Holds one prerequisite's file path and parameter string, set once in the constructor and exposed
 * read-only.
 */
namespace BrivoTra.Services
{
    public class PreReqs
    {
        private string _sFilePath = "";
        private string _sParams = "";

        public string GetFilePath { get { return _sFilePath; } }
        public string GetFileParams { get { return _sParams; } }

        public PreReqs(string nFilePath, string sParams)
        {
            _sFilePath = nFilePath;
            _sParams = sParams;
        }
    }
}
