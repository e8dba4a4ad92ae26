using BrivoTra.Services;
using System.Windows.Controls;

namespace BrivoTra.Controls
{
    /// <summary>
    /// A progress bar of background and fill images, with a progress line, a percent and the name of
    /// the file being extracted. The main window has one for the download and one for extraction.
    /// </summary>
    public partial class ProgressBarControl : UserControl
    {
        public ProgressBarControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Places the bar images as the configuration gives them.
        /// </summary>
        public void Init()
        {
            BackImage.Source = ResourceService.PB_BackgroundImage;
            BackImage.Margin = StateService.ProgressBarBackImage.Margin;
            BackImage.Width = StateService.ProgressBarBackImage.Width;
            BackImage.Height = StateService.ProgressBarBackImage.Height;

            FillImage.Source = ResourceService.PB_FillImage;
            FillImage.Margin = StateService.ProgressBarFillImage.Margin;
            FillImage.Height = StateService.ProgressBarFillImage.Height;
        }

        /// <summary>
        /// Shows the percent, whose fill is ProgressBarWidthPerPercent wide for each percent.
        /// </summary>
        public void SetProgress(int percent, string progressText, string extractText)
        {
            FillImage.Width = percent * StateService.ProgressBarWidthPerPercent;
            PercentText.Text = percent + "%";
            ProgressText.Text = progressText;
            ExtractText.Text = extractText;
        }
    }
}
