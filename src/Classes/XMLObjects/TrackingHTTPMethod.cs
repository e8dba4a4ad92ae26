namespace BrivoTra.Classes.XMLObjects
{
    /// <summary>
    /// How tracking calls are sent: the query string in the URL, or as a form post.
    /// </summary>
    public enum TrackingHTTPMethod
    {
        GET,
        POST
    }
}
