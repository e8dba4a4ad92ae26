using BrivoTra.Classes.XMLObjects;
using BrivoTra.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;

namespace BrivoTra
{
    /// <summary>
    /// The downloader's window: the install folder and options, then the download and extraction
    /// progress. The services call its public members from their download and extraction threads,
    /// so each of those goes through the Dispatcher for the window's work.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static string DownloderVersion = typeof(MainWindow).Assembly.GetName().Version.ToString();

        private int SlideIndex = 0;
        private bool Quitting = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lays the window out from the configuration; runs on the UI thread before the window shows.
        /// </summary>
        public void Init()
        {
            ApperanceService.InitDownloaderApperance(this);
            ApperanceService.SetDownloaderNavigationLinks(this);

            Width = StateService.MainBackgroundImage.Width;
            Height = StateService.MainBackgroundImage.Height;
            Title = StateService.GameName;

            WhereText.Text = ResourceService.GetString("WhereText");
            ChangeText.Text = ResourceService.GetString("ChangeText");
            Text_CreateDesktopIcon.Text = ResourceService.GetString("CreateDesktopIcon");
            Text_CreateStartMenuIcon.Text = ResourceService.GetString("CreateStartMenuIcon");
            Text_LaunchGameAfterInstall.Text = ResourceService.GetString("LaunchGameAfterInstall");
            ResumeButton.TextContent = ResourceService.GetString("Resume");

            ProgressControl.Init();
            ExtractProgressControl.Init();

            bNext.Source = ResourceService.GetButtonImage("next");
            bAbort.Source = ResourceService.GetButtonImage("abort");
            PauseButton.Source = ResourceService.GetButtonImage("pause");

            if (StateService.PausePromptBackgroundImage != null)
            {
                PausePromptImage.Source = ResourceService.LoadImage(StateService.PausePromptBackgroundImage.Url);
                PausePromptImage.Margin = StateService.PausePromptBackgroundImage.Margin;
                PausePromptImage.Width = StateService.PausePromptBackgroundImage.Width;
                PausePromptImage.Height = StateService.PausePromptBackgroundImage.Height;
            }

            InfoText_NetFramework.Text = ResourceService.GetString("NetFramework") + " " + RuntimeInformation.FrameworkDescription;
            InfoText_RequiredDisc.Text = ResourceService.GetString("RequiredDisc") + " " + (StateService.ClientContainer.ContainerDownloadSize + StateService.ClientContainer.ClientInstallSize) / 1048576 + " MB";
            ShowFreeSpace();
        }

        private void ShowFreeSpace()
        {
            InfoText_FreeDisc.Text = ResourceService.GetString("FreeDisc") + " " + UtilService.GetFreeSpaceOfPathInBytes(InstallPath.Text) / 1048576 + " MB";
        }

        /// <summary>
        /// Places a link of the link menu right of the links before it, and shows it.
        /// </summary>
        public void IL_Loaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement link = (FrameworkElement)sender;
            double left = StateService.LinksStartXOffset;
            foreach (FrameworkElement other in LinkMenu.Children)
            {
                if (other == link)
                    break;
                left += other.DesiredSize.Width;
            }
            link.Margin = new Thickness(left, 0, 0, 0);
            link.Visibility = Visibility.Visible;
        }

        private void ChangeText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = InstallPath.Text;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    InstallPath.Text = dialog.SelectedPath;
                    ShowFreeSpace();
                }
            }
        }

        /// <summary>
        /// Takes the install folder and options and starts the download on a new thread.
        /// </summary>
        private void bNext_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!PathSelectorServive.ValidatePath(InstallPath.Text))
            {
                ShowCustomError(ResourceService.GetString("NotEnoughSpace"), false);
                return;
            }

            StateService.LocalInstallPath = InstallPath.Text;
            StateService.CreateDesktopShortcut = CreateDesktopIcon.IsChecked == true;
            StateService.CreateStartMenuShortcut = CreateStartMenuIcon.IsChecked == true;
            StateService.LaunchGameAfterInstall = LaunchGameAfterInstall.IsChecked == true;

            PathSelectorInfo_Container.Visibility = Visibility.Collapsed;
            SystemInformation_Container.Visibility = Visibility.Collapsed;
            GameSetup_Container.Visibility = Visibility.Collapsed;
            bNext.Visibility = Visibility.Collapsed;
            ProgressControl.Visibility = Visibility.Visible;
            PauseButton.Visibility = Visibility.Visible;
            StartSlider();

            new Thread(() =>
                {
                    DownloadService.Init();
                    DownloadService.Start();
                }).Start();
        }

        /// <summary>
        /// Shows the slides in turn, when there are any.
        /// </summary>
        private void StartSlider()
        {
            if (ResourceService.GetSliderList().Count == 0)
                return;

            ImageSlider_Container.Visibility = Visibility.Visible;
            SliderImage.Source = ResourceService.LoadImage(ResourceService.GetSlide(0).URL);
            DispatcherTimer sliderTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(5) };
            sliderTimer.Tick += (o, e) =>
                {
                    SlideIndex = (SlideIndex + 1) % ResourceService.GetSliderList().Count;
                    SliderImage.Source = ResourceService.LoadImage(ResourceService.GetSlide(SlideIndex).URL);
                };
            sliderTimer.Start();
        }

        private void SliderImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            XO_SliderSlide slide = ResourceService.GetSlide(SlideIndex);
            if (StateService.TrackingEnabled)
                TrackingService.SliderClick(slide.Text, slide.URL, slide.Link);

            Process.Start(slide.Link);
        }

        private void PauseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DownloadService.Pause();
            PausePromptGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// DownloadService.Resume downloads on the calling thread, so it gets a new one.
        /// </summary>
        private void ResumeButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PausePromptGrid.Visibility = Visibility.Collapsed;
            new Thread(() =>
                {
                    DownloadService.Resume();
                }).Start();
        }

        private void bAbort_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Abort();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Quitting)
                return;
            e.Cancel = true;
            Abort();
        }

        /// <summary>
        /// Quits; while a download is under way only when the user agrees, and then with a desktop
        /// shortcut that resumes it.
        /// </summary>
        private void Abort()
        {
            if (DownloadService.IsDownloading)
            {
                if (System.Windows.MessageBox.Show(this, ResourceService.GetString("AbortQuestion"), StateService.GameName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                ShortcutService.CreateShortCutWindowsAPI(StateService.ResumeShortcutName, Assembly.GetExecutingAssembly().Location, "/gk " + StateService.GameKey + " /duid " + StateService.RandDUID + " /resume");
                DownloadService.DownloadStopped();
            }
            Quit();
        }

        /// <summary>
        /// Shows the overall percent, the speed and the time left.
        /// </summary>
        public void OnDownloadProgress(int percent, TimeSpan left, double speedMiBs)
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    ProgressControl.SetProgress(percent, String.Format("{0} {1:0.00} MiB/s, {2:hh\\:mm\\:ss}", ResourceService.GetString("Downloading"), speedMiBs, left), "");
                }));
        }

        /// <summary>
        /// Swaps the download bar for the extraction bar.
        /// </summary>
        public void OnAllDownloadsComplete()
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    ProgressControl.Visibility = Visibility.Collapsed;
                    PauseButton.Visibility = Visibility.Collapsed;
                    ExtractProgressControl.Visibility = Visibility.Visible;
                }));
        }

        /// <summary>
        /// Shows the extraction bar at 0 %.
        /// </summary>
        public void OnFileExtractStart(int files)
        {
            OnFileExtracted("", 0);
        }

        /// <summary>
        /// Shows the percent of the files extracted and the name of the last one.
        /// </summary>
        public void OnFileExtracted(string file, int percent)
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    ExtractProgressControl.SetProgress(percent, ResourceService.GetString("Extracting"), file);
                }));
        }

        /// <summary>
        /// Shows the error, and quits when it is fatal.
        /// </summary>
        public void OnDownloadError(string error, bool fatal)
        {
            ShowCustomError(error, fatal);
        }

        /// <summary>
        /// Shows the general download error; the download goes on.
        /// </summary>
        public void ShowError()
        {
            ShowCustomError(ResourceService.GeneralDownloadError(), false);
        }

        /// <summary>
        /// Shows the message, then quits when close is set.
        /// </summary>
        public void ShowCustomError(string message, bool close)
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    System.Windows.MessageBox.Show(this, message, StateService.GameName, MessageBoxButton.OK, MessageBoxImage.Error);
                    if (close)
                        Quit();
                }));
        }

        /// <summary>
        /// The steps after extraction, on the extraction thread: prerequisites, shortcuts, the
        /// uninstall entries, the game and the website, then quit.
        /// </summary>
        public void OnExtractComplete()
        {
            if (StateService.TrackingEnabled)
                TrackingService.ExtractComplete();

            try
            {
                foreach (PreReqs prerequisite in StateService.Prerequisites)
                {
                    string file = Path.Combine(StateService.LocalInstallPath, prerequisite.GetFilePath);
                    if (StateService.TrackingEnabled)
                        TrackingService.PrereqRunStart(file);

                    Process process = Process.Start(file, prerequisite.GetFileParams);
                    process.WaitForExit();

                    if (StateService.TrackingEnabled)
                        TrackingService.PrereqRunEnd(file, process.ExitCode);
                }
            }
            catch (Exception e)
            {
                Tracking.writeErrorLog(e.Message);
                Tracking.writeErrorLog(e.Source);
                Tracking.writeErrorLog(e.StackTrace);
                TrackingService.Exception(e, "runPrerequisite", "medium", "");
            }

            if (StateService.CreateDesktopShortcut)
                ShortcutService.CreateDesktopShortcut();
            if (StateService.CreateStartMenuShortcut)
                ShortcutService.CreateStartMenuShortcut();

            if (StateService.ClientContainer.InstallAfterExtract)
            {
                try
                {
                    UninstallService.CreateUninstallerSystemEntries(this);
                    ShortcutService.CreateUninstallStartMenuShortcut();
                }
                catch (Exception e)
                {
                    Tracking.writeErrorLog(e.Message);
                    Tracking.writeErrorLog(e.Source);
                    Tracking.writeErrorLog(e.StackTrace);
                    TrackingService.Exception(e, "createUninstaller", "low", "");
                }
            }

            ShortcutService.DeleteResumeDesktopShortcut();
            StateService.Finished = true;
            if (StateService.TrackingEnabled)
                TrackingService.DownloadInstallSuccess();

            if (StateService.LaunchGameAfterInstall)
                Process.Start(Path.Combine(StateService.LocalInstallPath, StateService.RunOnComplete));
            if (!String.IsNullOrEmpty(StateService.WebsiteOnComplete))
                Process.Start(StateService.WebsiteOnComplete);

            Quit();
        }

        /// <summary>
        /// Ends the tracking session, waits for its call, then ends the application and the
        /// download threads with it. The wait runs on a new thread, since a call sent from the UI
        /// thread completes there.
        /// </summary>
        private void Quit()
        {
            Quitting = true;
            new Thread(() =>
                {
                    if (StateService.TrackingEnabled)
                        TrackingService.SessionEnd();
                    while (TrackingService.isSending)
                        Thread.Sleep(100);

                    this.Dispatcher.Invoke(new MethodInvoker(() =>
                        {
                            System.Windows.Application.Current.Shutdown();
                        }));
                    System.Environment.Exit(0);
                }).Start();
        }
    }
}
