/*
 * Process-wide static settings and runtime state shared by the services. It holds configuration
 * read from the downloader XML, such as paths, control layouts, images, shortcut names, tracking
 * options and app metadata, plus counters and flags updated during download and install. The
 * fields are plain statics with no change notification, so readers see whatever was last assigned,
 * and many stay null until set. Other services depend on them being filled first:
 * ResourceService.Init reads MainWindow and the image entries, ShortcutService reads the shortcut
 * names, LocalInstallPath, AppPublisher and GameName, and TrackingService reads TrackingURL,
 * TrackingHTTPMethod and the account ids.
 */
using BrivoTra.Classes;
using BrivoTra.Classes.XMLObjects;
using System.Collections.Generic;
using System.Windows;

namespace BrivoTra.Services
{
    public static class StateService
    {
        /// <summary>
        /// The URL template from which the downloader configuration XML is loaded.
        /// </summary>
        internal static string XMLURL = "http://client.downloader.example/config/{0}.xml";

        internal static string GameKey;

        internal static string RandDUID;

        /// <summary>
        /// The account Id of the user.
        /// </summary>
        internal static long AccountId = 0;

        /// <summary>
        /// The ID of the game account selected by the user
        /// </summary>
        internal static long GameAccountId = 0;

        internal static string GameVersion = "";
        internal static string GameName;

        // Settings with defaults

        internal static int MaxDownloadThreads;
        public static string DefaultInstallParentPath { get; internal set; }
        internal static string DefaultInstallPath;
        internal static int LinksStartXOffset;
        internal static bool CreateDebugFile = false;

        /// <summary>
        /// The default design of the downloader.
        /// </summary>
        internal static string DefaultDesign = "Bright";

        // Controls
        internal static MainWindow MainWindow;
        /// <summary>
        /// Each of these layout entries is null until configuration assigns it, so any consumer
        /// must expect null.
        /// </summary>
        internal static ControlInfos PathSelectorInfo = null;
        internal static ControlInfos ImageSliderInfo = null;
        internal static ControlInfos AbortButtonInfo = null;
        internal static ControlInfos NextButtonInfo = null;
        internal static ControlInfos ProgressGridInfo = null;
        internal static ControlInfos GameSetupGridInfo = null;
        internal static ControlInfos PauseButtonInfo = null;
        internal static ControlInfos ResumeButtonInfo = null;
        internal static ControlInfos PausePromptGridInfo = null;
        /// <summary>
        /// ResourceService.Init reads Url from this entry and the two progress-bar entries below,
        /// so all three must be set before it runs.
        /// </summary>
        internal static ImageFile MainBackgroundImage;
        internal static ImageFile ProgressBarBackImage;
        internal static ImageFile ProgressBarFillImage;
        internal static double ProgressBarWidthPerPercent;
        internal static ImageFile PausePromptBackgroundImage;
        internal static ControlInfos SystemInformation = null;
        internal static ControlInfos LinkMenu = null;
        internal static ControlInfos BrangindAndVersionInfo = null;

        internal static bool ShowGameRequiresAdmin = false;

        /// <summary>
        /// Reported as "fromresume" in the tracking SessionStart event.
        /// </summary>
        internal static bool CanResume = false;

        /// <summary>
        /// The base for shortcut targets and for the shortcut working directory. ShortcutService
        /// trims a trailing backslash before appending a target, and DownloadStart sends it
        /// URL-encoded.
        /// </summary>
        internal static string LocalInstallPath = "";


        internal static bool CreateDesktopShortcut = true;
        internal static bool CreateStartMenuShortcut = true;
        internal static bool LaunchGameAfterInstall = true;

        /// <summary>
        /// Name of the desktop resume shortcut
        /// </summary>
        internal static string ResumeShortcutName;

        /// <summary>
        /// Name of the shortcut to the game
        /// </summary>
        internal static string CreateShortcutName;
        internal static string CreateShortcutTarget;
        /// <summary>
        /// ShortcutService always puts GameName and a space in front of this name, and it resolves
        /// the target relative to LocalInstallPath.
        /// </summary>
        internal static string CreateUninstallShortcutName = "uninstall";
        internal static string CreateUninstallShortcutTarget = "Uninstaller.exe";
        internal static string RunOnComplete;
        internal static List<PreReqs> Prerequisites = new List<PreReqs>();

        /// <summary>
        /// These byte counters are plain longs updated elsewhere. DownloadStart reports
        /// TotalBytesNeedToDownload and DownloadedBytes as strings.
        /// </summary>
        internal static long TotalRemoteContainerLength;
        internal static long TotalBytesNeedToDownload;
        internal static long DownloadedBytes;
        internal static long RemainingBytesToDownload;

        internal static ClientContainer ClientContainer = new ClientContainer();
        public static string GAContainerPrefix;

        internal static string WebsiteOnComplete;

        // Tracking
        internal static bool TrackingEnabled = false;
        internal static string TrackingURL;
        /// <summary>
        /// GET sends the call as a query string on TrackingURL. Any other value makes
        /// TrackingService POST the same string form-encoded.
        /// </summary>
        internal static TrackingHTTPMethod TrackingHTTPMethod;
        /// <summary>
        /// Appended only to the SessionStart event, after the built-in values.
        /// </summary>
        internal static Dictionary<string, string> TrackingCustomValues = new Dictionary<string, string>();
        internal static int TrackingDownloadProgress;
        internal static int TrackingInstallProgress;
        /// <summary>
        /// Starts as an empty string so SessionStart sends an empty "dnodeip" when no node address
        /// was set.
        /// </summary>
        internal static string CDNNodeIP = "";

        /// <summary>
        /// Sent as "iscomplete" in the SessionClose event.
        /// </summary>
        internal static bool Finished = false;

        internal static long AlreadyDownloadedBytes = 0;

        // Paths
        internal static List<string> FilePaths = new List<string>();
        internal static List<string> ProcessNames = new List<string>();

        internal static string AppName;
        internal static string AppVersion;
        internal static string AppUrl;
        internal static string HelpUrl;
        /// <summary>
        /// Together with GameName, this names the Start Menu folder in which ShortcutService places
        /// shortcuts.
        /// </summary>
        internal static string AppPublisher;
        internal static string AppDisplayIcon;
        internal static string AppPublisherUrl;
        internal static string AppCopyright;
        internal static string AppStartmenuGroup;
    }
}
