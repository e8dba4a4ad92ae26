using BrivoTra.Classes.XMLObjects;
using BrivoTra.Services;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivoTra.Controls
{
    /// <summary>
    /// An image of the link menu that opens its link when clicked.
    /// </summary>
    public class FOD_ImageLink : Image
    {
        private XO_Link Link;

        public FOD_ImageLink(XO_Link link)
        {
            Link = link;
            Source = ResourceService.LoadImage(link.Image);
            // A width or height of 0 is not configured, and the image keeps its own size.
            if (link.Width != 0)
                Width = link.Width;
            if (link.Height != 0)
                Height = link.Height;
            Cursor = Cursors.Hand;
            MouseLeftButtonUp += FOD_ImageLink_MouseLeftButtonUp;
        }

        private void FOD_ImageLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (StateService.TrackingEnabled)
                TrackingService.MenuClicked(Link.Text, Link.URL);

            Process.Start(Link.URL);
        }
    }
}
