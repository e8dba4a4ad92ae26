using System.Xml;

namespace BrivoTra.Classes.XMLObjects
{
    /// <summary>
    /// One slide of the progress slider: &lt;Slide link="target url" text="name"&gt;image url&lt;/Slide&gt;.
    /// </summary>
    public class XO_SliderSlide
    {
        public string URL;
        public string Link;
        public string Text;

        public XO_SliderSlide(XmlNode slide)
        {
            URL = slide.InnerText;
            Link = slide.Attributes["link"].Value;
            Text = slide.Attributes["text"] != null ? slide.Attributes["text"].Value : "";
        }
    }
}
