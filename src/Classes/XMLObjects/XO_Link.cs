using System.Xml;

namespace BrivoTra.Classes.XMLObjects
{
    /// <summary>
    /// One image link of the link menu:
    /// &lt;Link text="name" url="target url" width="80" height="24"&gt;image url&lt;/Link&gt;.
    /// </summary>
    public class XO_Link
    {
        public string Image;
        public string URL;
        public string Text;
        public int Width;
        public int Height;

        public XO_Link(XmlNode link)
        {
            Image = link.InnerText;
            URL = link.Attributes["url"].Value;
            Text = link.Attributes["text"] != null ? link.Attributes["text"].Value : "";
            Width = link.Attributes["width"] != null ? int.Parse(link.Attributes["width"].Value) : 0;
            Height = link.Attributes["height"] != null ? int.Parse(link.Attributes["height"].Value) : 0;
        }
    }
}
