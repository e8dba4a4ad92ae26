/*
 * Copies layout and colour settings from StateService onto a MainWindow's controls, and fills the
 * window's link menu with image-link controls. InitDownloaderApperance is the entry point. It sets
 * the background image and version text, then calls each private section setter in a fixed order.
 * Each setter reads one info object from StateService, and most skip their section when that
 * object is null. Colour strings become brushes through a BrushConverter. The progress-bar, abort
 * and next setters each reset BottomGrid to the same margin and height, so their relative order
 * does not change the result. SetDownloaderNavigationLinks runs separately and appends one hidden
 * link control per entry from ResourceService.
 */
using BrivoTra.Classes.XMLObjects;
using BrivoTra.Controls;
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace BrivoTra.Services
{
    /// <summary>
    /// Holds no state of its own; every value it applies comes from StateService, ResourceService
    /// or MainWindow at the moment of the call.
    /// </summary>
    class ApperanceService
    {
        /// <summary>
        /// Sets the PathSelector apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setPathSelectorApperance(MainWindow mainWindow)
        {
            // When PathSelectorInfo is null, the whole section keeps what the window itself
            // defined, including the InstallPath text set below.
            if (StateService.PathSelectorInfo != null)
            {
                // BrushConverter turns strings such as "#FF0000" or a named colour into a Brush; a
                // string it cannot parse throws, and no later line of this method runs.
                var brushConverter = new System.Windows.Media.BrushConverter();

                // Margin, width and height are copied without the zero checks used by the button
                // setters, so a Width of 0 here really makes the container zero-wide.
                mainWindow.PathSelectorInfo_Container.Margin = StateService.PathSelectorInfo.Margin;
                mainWindow.PathSelectorInfo_Container.Width = StateService.PathSelectorInfo.Width;
                mainWindow.PathSelectorInfo_Container.Height = StateService.PathSelectorInfo.Height;
                mainWindow.PathSelectorInfo_Container.Background = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.PathSelectorInfo.BackColor);
                // In WPF, Opacity fades the element and everything drawn inside it, so BackOpacity
                // also dims any content in the container, not just its background.
                mainWindow.PathSelectorInfo_Container.Opacity = StateService.PathSelectorInfo.BackOpacity;

                mainWindow.WhereText.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.PathSelectorInfo.FontColor);
                // Hidden keeps the text's layout space, so neighbouring elements do not shift when
                // the text is switched off.
                mainWindow.WhereText.Visibility = StateService.PathSelectorInfo.showWhereText == true ? Visibility.Visible : Visibility.Hidden;
                // This fills in data rather than appearance, and it only happens when
                // PathSelectorInfo is present.
                mainWindow.InstallPath.Text = PathSelectorServive.GetDefaultPath();
                // ChangeText shares WhereText's FontColor; each ConvertFromString call creates a
                // separate brush instance.
                mainWindow.ChangeText.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.PathSelectorInfo.FontColor);
            }
        }

        /// <summary>
        /// Sets the system information apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setSystemInformationApperance(MainWindow mainWindow)
        {
            // Same pattern as the path selector: a null SystemInformation leaves the container and
            // its three texts untouched.
            if (StateService.SystemInformation != null)
            {
                var brushConverter = new System.Windows.Media.BrushConverter();

                mainWindow.SystemInformation_Container.Margin = StateService.SystemInformation.Margin;
                mainWindow.SystemInformation_Container.Width = StateService.SystemInformation.Width;
                mainWindow.SystemInformation_Container.Height = StateService.SystemInformation.Height;
                mainWindow.SystemInformation_Container.Background = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.SystemInformation.BackColor);
                mainWindow.SystemInformation_Container.Opacity = StateService.SystemInformation.BackOpacity;

                // All three info texts use one FontColor, so changing it in the settings recolours
                // them together.
                mainWindow.InfoText_NetFramework.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.SystemInformation.FontColor);
                mainWindow.InfoText_RequiredDisc.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.SystemInformation.FontColor);
                mainWindow.InfoText_FreeDisc.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.SystemInformation.FontColor);
            }
        }

        /// <summary>
        /// Sets the image slider apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setImageSliderApperance(MainWindow mainWindow)
        {
            // There is no null check here, so ImageSliderInfo must be set before
            // InitDownloaderApperance runs; a null value throws here, and the setters called after
            // this one do not run.
            mainWindow.ImageSlider_Container.Margin = StateService.ImageSliderInfo.Margin;
            mainWindow.ImageSlider_Container.Width = StateService.ImageSliderInfo.Width;
            mainWindow.ImageSlider_Container.Height = StateService.ImageSliderInfo.Height;
            // The container is sized but always ends up Collapsed, so it takes no layout space
            // whatever size was just applied.
            mainWindow.ImageSlider_Container.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Sets game setup apperance (create shortcut and launch checkbox)
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setGameSetupApperace(MainWindow mainWindow)
        {
            // When GameSetupGridInfo is null, the three checkboxes also keep their XAML state
            // instead of the StateService flags.
            if (StateService.GameSetupGridInfo != null)
            {
                var brushConverter = new System.Windows.Media.BrushConverter();

                mainWindow.GameSetup_Container.Margin = StateService.GameSetupGridInfo.Margin;
                mainWindow.GameSetup_Container.Width = StateService.GameSetupGridInfo.Width;
                mainWindow.GameSetup_Container.Height = StateService.GameSetupGridInfo.Height;
                mainWindow.GameSetup_Container.Background = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.GameSetupGridInfo.BackColor);
                mainWindow.GameSetup_Container.Opacity = StateService.GameSetupGridInfo.BackOpacity;

                mainWindow.Text_CreateDesktopIcon.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.GameSetupGridInfo.FontColor);
                // Each checkbox mirrors a StateService flag at this moment, so the flags must
                // already hold their intended values when the appearance is initialised.
                mainWindow.CreateDesktopIcon.IsChecked = StateService.CreateDesktopShortcut;

                mainWindow.Text_CreateStartMenuIcon.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.GameSetupGridInfo.FontColor);
                mainWindow.CreateStartMenuIcon.IsChecked = StateService.CreateStartMenuShortcut;

                mainWindow.Text_LaunchGameAfterInstall.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.GameSetupGridInfo.FontColor);
                mainWindow.LaunchGameAfterInstall.IsChecked = StateService.LaunchGameAfterInstall;
            }
        }

        /// <summary>
        /// Sets link menu apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setLinkMenuApperance(MainWindow mainWindow)
        {
            // Only the margin is configurable; SetDownloaderNavigationLinks adds the menu's
            // contents separately.
            if (StateService.LinkMenu != null)
            {
                mainWindow.LinkMenu.Margin = StateService.LinkMenu.Margin;
            }
        }

        /// <summary>
        /// Sets the progress bar apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setProgressBarApperance(MainWindow mainWindow)
        {
            // When ProgressGridInfo is null, both progress controls and BottomGrid keep their XAML
            // layout and colours.
            if (StateService.ProgressGridInfo != null)
            {
                var brushConverter = new System.Windows.Media.BrushConverter();

                // Move bottomgrid up
                if (StateService.ProgressGridInfo.Margin != new Thickness(0, 0, 0, 0))
                {
                    // The abort and next setters write these same two values, so any one
                    // configured margin among the three is enough to reset BottomGrid, and
                    // repeated writes change nothing.
                    mainWindow.BottomGrid.Margin = new Thickness(0, 0, 0, 0);
                    mainWindow.BottomGrid.Height = 145;
                }

                // An all-zero Thickness means not configured and keeps the XAML margin. Any
                // non-zero side counts as configured: (10,0,0,0) replaces the whole margin,
                // including the three zero sides.
                if (StateService.ProgressGridInfo.Margin != new Thickness(0, 0, 0, 0))
                    mainWindow.ProgressControl.Margin = StateService.ProgressGridInfo.Margin;

                // A Width or Height of 0 likewise means keep the control's existing size.
                if (StateService.ProgressGridInfo.Width != 0)
                    mainWindow.ProgressControl.Width = StateService.ProgressGridInfo.Width;

                if (StateService.ProgressGridInfo.Height != 0)
                    mainWindow.ProgressControl.Height = StateService.ProgressGridInfo.Height;

                // I assume that the "GetControl" here is ok, because we have not 
                // more then one instance of a user-control

                // Set progressbar style
                var pbContainer = (System.Windows.Controls.Grid)mainWindow.ProgressControl.FindName("ProgressBar_Container");
                // The named parts are looked up in ProgressControl's own name scope, and the
                // explicit casts require a Grid and TextBlocks there; a wrong element type throws
                // InvalidCastException.
                pbContainer.Background = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.ProgressGridInfo.BackColor);
                pbContainer.Opacity = StateService.ProgressGridInfo.BackOpacity;

                var pbProgressText = (System.Windows.Controls.TextBlock)mainWindow.ProgressControl.FindName("ProgressText");
                pbProgressText.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.ProgressGridInfo.FontColor);

                // ExtractText and PercentText exist under the same names in both progress
                // controls; each FindName call resolves within the control it is called on.
                var ExtractText = (System.Windows.Controls.TextBlock)mainWindow.ProgressControl.FindName("ExtractText");
                ExtractText.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.ProgressGridInfo.FontColor);

                var PercentText = (System.Windows.Controls.TextBlock)mainWindow.ProgressControl.FindName("PercentText");
                PercentText.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.ProgressGridInfo.FontColor);

                // ExtractProgressControl gets the same margin, width and height as
                // ProgressControl, with the same zero-means-keep rule.
                if (StateService.ProgressGridInfo.Margin != new Thickness(0, 0, 0, 0))
                    mainWindow.ExtractProgressControl.Margin = StateService.ProgressGridInfo.Margin;

                if (StateService.ProgressGridInfo.Width != 0)
                    mainWindow.ExtractProgressControl.Width = StateService.ProgressGridInfo.Width;

                if (StateService.ProgressGridInfo.Height != 0)
                    mainWindow.ExtractProgressControl.Height = StateService.ProgressGridInfo.Height;

                // Set extractbar style
                var pbContainerExtract = (System.Windows.Controls.Grid)mainWindow.ExtractProgressControl.FindName("ExtractBar_Container");
                // If ExtractBar_Container is not found, only its background and opacity are
                // skipped, and the text colours below are still applied.
                if (pbContainerExtract != null)
                {
                    pbContainerExtract.Background = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.ProgressGridInfo.BackColor);
                    pbContainerExtract.Opacity = StateService.ProgressGridInfo.BackOpacity;
                }

                // This resolves the ExtractText inside ExtractProgressControl, a different element
                // from the one recoloured above in ProgressControl.
                var ExtractTextExtract = (System.Windows.Controls.TextBlock)mainWindow.ExtractProgressControl.FindName("ExtractText");
                ExtractTextExtract.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.ProgressGridInfo.FontColor);

                var PercentTextExtract = (System.Windows.Controls.TextBlock)mainWindow.ExtractProgressControl.FindName("PercentText");
                PercentTextExtract.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.ProgressGridInfo.FontColor);
            }
        }

        /// <summary>
        /// Sets the abort button apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setAbortButtonApperance(MainWindow mainWindow)
        {
            // When AbortButtonInfo is null, neither bAbort nor BottomGrid is touched by this
            // setter.
            if (StateService.AbortButtonInfo != null)
            {
                // Move bottomgrid up
                if (StateService.AbortButtonInfo.Margin != new Thickness(0, 0, 0, 0))
                {
                    mainWindow.BottomGrid.Margin = new Thickness(0, 0, 0, 0);
                    mainWindow.BottomGrid.Height = 145;
                }

                // bAbort follows the same zero-means-keep rule: an all-zero margin or a zero width
                // or height leaves the XAML value in place.
                if (StateService.AbortButtonInfo.Margin != new Thickness(0, 0, 0, 0))
                    mainWindow.bAbort.Margin = StateService.AbortButtonInfo.Margin;

                if (StateService.AbortButtonInfo.Width != 0)
                    mainWindow.bAbort.Width = StateService.AbortButtonInfo.Width;

                if (StateService.AbortButtonInfo.Height != 0)
                    mainWindow.bAbort.Height = StateService.AbortButtonInfo.Height;
            }
        }

        /// <summary>
        /// Sets the next buttion apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setNextButtonApperance(MainWindow mainWindow)
        {
            // Same handling as the abort button: a configured margin also resets BottomGrid, and
            // zero values keep bNext's defaults.
            if (StateService.NextButtonInfo != null)
            {
                // Move bottomgrid up
                if (StateService.NextButtonInfo.Margin != new Thickness(0, 0, 0, 0))
                {
                    mainWindow.BottomGrid.Margin = new Thickness(0, 0, 0, 0);
                    mainWindow.BottomGrid.Height = 145;
                }

                if (StateService.NextButtonInfo.Margin != new Thickness(0, 0, 0, 0))
                    mainWindow.bNext.Margin = StateService.NextButtonInfo.Margin;

                if (StateService.NextButtonInfo.Width != 0)
                    mainWindow.bNext.Width = StateService.NextButtonInfo.Width;

                if (StateService.NextButtonInfo.Height != 0)
                    mainWindow.bNext.Height = StateService.NextButtonInfo.Height;
            }
        }

        /// <summary>
        /// Sets pause buttion apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setPauseButtonApperance(MainWindow mainWindow)
        {
            // Unlike the abort and next buttons, a pause-button margin does not move BottomGrid.
            if (StateService.PauseButtonInfo != null)
            {
                if (StateService.PauseButtonInfo.Margin != new Thickness(0, 0, 0, 0))
                    mainWindow.PauseButton.Margin = StateService.PauseButtonInfo.Margin;

                if (StateService.PauseButtonInfo.Width != 0)
                    mainWindow.PauseButton.Width = StateService.PauseButtonInfo.Width;

                if (StateService.PauseButtonInfo.Height != 0)
                    mainWindow.PauseButton.Height = StateService.PauseButtonInfo.Height;
            }
        }

        /// <summary>
        /// Sets resume buttion apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setResumeButtonApperance(MainWindow mainWindow)
        {
            // The resume button follows the pause-button rules: the zero checks only, with no
            // BottomGrid change.
            if (StateService.ResumeButtonInfo != null)
            {
                if (StateService.ResumeButtonInfo.Margin != new Thickness(0, 0, 0, 0))
                    mainWindow.ResumeButton.Margin = StateService.ResumeButtonInfo.Margin;

                if (StateService.ResumeButtonInfo.Width != 0)
                    mainWindow.ResumeButton.Width = StateService.ResumeButtonInfo.Width;

                if (StateService.ResumeButtonInfo.Height != 0)
                    mainWindow.ResumeButton.Height = StateService.ResumeButtonInfo.Height;
            }
        }

        /// <summary>
        /// Sets the pause promt apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setPausePromtApperance(MainWindow mainWindow)
        {
            // The pause prompt grid only takes margin and size here; its colours are left as the
            // window defines them.
            if (StateService.PausePromptGridInfo != null)
            {
                if (StateService.PausePromptGridInfo.Margin != new Thickness(0, 0, 0, 0))
                    mainWindow.PausePromptGrid.Margin = StateService.PausePromptGridInfo.Margin;

                if (StateService.PausePromptGridInfo.Width != 0)
                    mainWindow.PausePromptGrid.Width = StateService.PausePromptGridInfo.Width;

                if (StateService.PausePromptGridInfo.Height != 0)
                    mainWindow.PausePromptGrid.Height = StateService.PausePromptGridInfo.Height;
            }
        }

        /// <summary>
        /// Sets the apperance of brading and version
        /// </summary>
        /// <param name="mainWindow"></param>
        private static void _setBrandingAndVersionApperance(MainWindow mainWindow)
        {
            // The version text is filled in InitDownloaderApperance even when this info is null;
            // this setter only adds layout and colour.
            if (StateService.BrangindAndVersionInfo != null)
            {
                var brushConverter = new System.Windows.Media.BrushConverter();

                mainWindow.BrangindAndVersion_Container.Margin = StateService.BrangindAndVersionInfo.Margin;
                mainWindow.BrangindAndVersion_Container.Width = StateService.BrangindAndVersionInfo.Width;
                mainWindow.BrangindAndVersion_Container.Height = StateService.BrangindAndVersionInfo.Height;
                mainWindow.BrangindAndVersion_Container.Background = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.BrangindAndVersionInfo.BackColor);
                mainWindow.BrangindAndVersion_Container.Opacity = StateService.BrangindAndVersionInfo.BackOpacity;

                // Only the version text takes FontColor in this section.
                mainWindow.InfoText_DownloaderVersion.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFromString(StateService.BrangindAndVersionInfo.FontColor);
            }
        }

        /// <summary>
        /// Inits all apperance
        /// </summary>
        /// <param name="mainWindow"></param>
        public static void InitDownloaderApperance(MainWindow mainWindow)
        {
            // These two assignments run before any section setter and do not depend on any
            // StateService info object.
            mainWindow.BackgroundImage.Source = ResourceService.MW_BackgroundImage;
            mainWindow.InfoText_DownloaderVersion.Text = MainWindow.DownloderVersion;

            // Each setter writes a separate set of controls, except the shared BottomGrid writes,
            // which are identical; a throw in one setter stops every setter after it.
            _setPathSelectorApperance(mainWindow);
            _setSystemInformationApperance(mainWindow);
            _setGameSetupApperace(mainWindow);
            _setImageSliderApperance(mainWindow);
            _setProgressBarApperance(mainWindow);
            _setAbortButtonApperance(mainWindow);
            _setNextButtonApperance(mainWindow);
            _setPauseButtonApperance(mainWindow);
            _setResumeButtonApperance(mainWindow);
            _setPausePromtApperance(mainWindow);
            _setBrandingAndVersionApperance(mainWindow);
            _setLinkMenuApperance(mainWindow);
        }

        /// <summary>
        /// Sets the downloader navigation link buttons
        /// </summary>
        /// <param name="mainWindow"></param>
        public static void SetDownloaderNavigationLinks(MainWindow mainWindow)
        {
            // Each call appends one control per link in the list's order; calling the method twice
            // adds every link a second time.
            foreach (XO_Link LinkData in ResourceService.GetLinkList())
            {
                FOD_ImageLink wLink = new FOD_ImageLink(LinkData);
                wLink.HorizontalAlignment = HorizontalAlignment.Left;
                wLink.VerticalAlignment = VerticalAlignment.Top;
                // Measuring with unbounded size lets the control compute its DesiredSize from its
                // own content before it is placed in the menu.
                wLink.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));                
                // Hidden keeps the control in layout but does not draw it, so it takes its space
                // in the menu while invisible.
                wLink.Visibility = Visibility.Hidden;
                // The Loaded handler is attached before the control joins the tree, so the Loaded
                // event raised once it is added and loaded is not missed.
                wLink.Loaded += new RoutedEventHandler(mainWindow.IL_Loaded);

                // Adding the control to LinkMenu places it in the window's visual tree, which is
                // what eventually raises its Loaded event.
                mainWindow.LinkMenu.Children.Add(wLink);
            }
        }
    }
}
