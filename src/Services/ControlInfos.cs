/*
 * Holds layout data for UI elements. ControlInfos carries a control's margin, size, font and
 * background colors, background opacity and the showWhereText flag. ImageFile pairs an image URL
 * with a margin and a size. Both are plain mutable holders whose constructors copy each argument
 * into the backing fields through the public setters, with no validation.
 */
using System.Management;
using System.Windows;

namespace BrivoTra.Services
{
    public class ControlInfos
    {
        private int _width;
        private int _height;
        private Thickness _margin = new Thickness(0, 0, 0, 0);
        private string _fontColor = "White";
        private string _backColor = "Transparent";
        private float _backOpacity = 1;
        private bool _bShowWheretext = true;

        //Properties 
        public Thickness Margin { get { return _margin; } set { _margin = value; } }
        public int Width { get { return _width; } set { _width = value; } }
        public int Height { get { return _height; } set { _height = value; } }
        public string FontColor { get { return _fontColor; } set { _fontColor = value; } }
        public string BackColor { get { return _backColor; } set { _backColor = value; } }
        public float BackOpacity { get { return _backOpacity; } set { _backOpacity = value; } }
        public bool showWhereText { get { return _bShowWheretext; } set { _bShowWheretext = value; } }

        /// <summary>
        /// This is the only constructor, so it overwrites every field initializer above: an
        /// instance built without a backOpacity argument gets 0, not the field's initial 1, and
        /// colors stay as unparsed strings.
        /// </summary>
        public ControlInfos(Thickness margin, int width, int height, string fontColor = "White", string backColor = "Transparent", float backOpacity = 0, bool bShowWhereText = true)
        {
            this.Margin = margin;
            this.Width = width;
            this.Height = height;
            this.FontColor = fontColor;
            this.BackColor = backColor;
            this.BackOpacity = backOpacity;
            this.showWhereText = bShowWhereText;
        }


    }

    public class ImageFile
    {
        private int _width;
        private int _height;
        private string _url = "";
        private Thickness _margin = new Thickness(0, 0, 0, 0);
        public string Url { get { return _url; } set { _url = value; } }
        public Thickness Margin { get { return _margin; } set { _margin = value; } }
        public int Width { get { return _width; } set { _width = value; } }
        public int Height { get { return _height; } set { _height = value; } }

        /// <summary>
        /// ResourceService.AddButton stores its own copy with custom values replaced in Url, and
        /// ResourceService.LoadImage later turns Url into a Uri, so it must end up as an absolute
        /// address.
        /// </summary>
        public ImageFile(string url, Thickness margin, int width, int height)
        {
            this.Url = url;
            this.Margin = margin;
            this.Width = width;
            this.Height = height;
        }
    }
}
