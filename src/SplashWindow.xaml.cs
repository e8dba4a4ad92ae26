/*
 * Shows a splash window while loading, then hands over to the main window. When the window loads,
 * it creates the main window and starts a background thread. That thread fetches XML text from a
 * local override file or over HTTP with up to ten attempts, and passes it to the XML and resource
 * services. It then queues the main window's setup and display on the UI thread. If the XML cannot
 * be used, it logs, shows an error box and ends the process.
 */
using BrivoTra.Services;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Net;
using System.Security.AccessControl;
using System.Diagnostics;

namespace BrivoTra
{
    /// <summary>
    /// Interaction logic for SplashWindow.xaml
    /// </summary>
    public partial class SpashWindow : Window
    {
        public SpashWindow()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The main window is created here on the UI thread, because WPF windows belong to the
            // thread that creates them; the loader thread only reaches it through the Dispatcher.
            StateService.MainWindow = new MainWindow();
            
            // Loading runs off the UI thread because fetching can take up to ten attempts with a
            // 10-second timeout each.
            new Thread(() =>
                {
                    Load();
                }).Start();
        }

        private void ShowError()
        {
            // This runs on the loader thread, so the message box blocks that thread until it is
            // dismissed.
            System.Windows.MessageBox.Show("Error while reading xml file. Try updating your downloader!", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Tracking.writeErrorLog(ResourceService.GetXMLLoadError());

            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    System.Windows.Application.Current.Shutdown();
                }));
            // The process ends with exit code 0 at once, whether or not the queued Shutdown has
            // run.
            System.Environment.Exit(0);
        }

        private void Load()
        {
            if (UtilService.IsResume())
            {
                StateService.CanResume = true;
            }
            // XMLURL is a format string: with "{0}.xml" and key "abc" the result is "abc.xml".
            string url = string.Format(StateService.XMLURL, StateService.GameKey);

            try
            {
                // The text is null when every attempt fails; a false result or an exception here
                // both end in ShowError.
                if (!XMLService.Init(_GetXMLData(url)))
                {
                    ShowError();
                    return;
                }
                ResourceService.Init();
            }
            catch (Exception e)
            {
                Tracking.writeErrorLog(e.Message);
                Tracking.writeErrorLog(e.Source);
                Tracking.writeErrorLog(e.StackTrace);

                ShowError();
                return;
            }
            // BeginInvoke does not wait, so the tracking session below may start before the main
            // window appears.
            this.Dispatcher.BeginInvoke(new MethodInvoker(() => 
                {
                    StateService.MainWindow.Init();
                    Thread.Sleep(100);
                    Hide();
                    StateService.MainWindow.Show();
                }));
            if (StateService.TrackingEnabled)
            {
                TrackingService.SessionStart();
            }
        }

        private string _GetXMLData(string url)
        {
            // For an override file, the URL string is read as a file path; if reading fails, the
            // same string is requested over HTTP.
            if (url.Contains("XMLOverride.xml"))
            {
                try
                {
                    return File.ReadAllText(url);
                }
                catch (Exception)
                {
                }
            }

            string contents = null;
            HttpWebResponse response = null;

            int counter = 0;
            int RetryTime = 10;

            for (counter = 0; counter < RetryTime; counter++)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

                    req.Method = "GET";
                    req.Proxy = null;
                    req.Timeout = 10000;
                    // The first connection's remote address is stored in CDNNodeIP; returning null
                    // keeps the default local endpoint.
                    if (String.IsNullOrEmpty(StateService.CDNNodeIP))
                    {
                        req.ServicePoint.BindIPEndPointDelegate += delegate(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount) {
                            StateService.CDNNodeIP = remoteEndPoint.Address.ToString();
                            return null;
                        };
                    }
                    response = (HttpWebResponse)req.GetResponse();

                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8")))
                    {
                        contents = reader.ReadToEnd();
                    }
                    // The body is read before the status is checked, so an OK-free response that
                    // didn't throw still leaves its text in contents.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return contents;
                    }
                }
                catch (WebException ex)
                {
                    // Closing the error response frees its connection before the next attempt.
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        var resp = ex.Response as HttpWebResponse;
                        if (resp != null)
                        {
                            resp.Close();
                        }
                    }

                    TrackingService.Exception(ex, "cdnConnectFail", "medium", url);
                    // The critical event fires only on the tenth failed attempt.
                    if (counter == RetryTime - 1)
                    {
                        TrackingService.Exception(ex, "cdnConnectCompleteFail", "critical", url);
                    }
                }
            }
            if(response != null)
                response.Close();
            
            // After ten attempts without an OK, this is null or the body from the last non-OK
            // response.
            return contents;
        }

        /// <summary>
        /// Round-trips the text through UTF-8 bytes into code page 1252; characters missing from
        /// that page become the encoding's fallback characters.
        /// </summary>
        public String ConvertUTF8ToWin1252(string source)
        {
            Encoding utf8 = new UTF8Encoding();
            Encoding win1252 = Encoding.GetEncoding(1252);
            byte[] utf8Bytes = utf8.GetBytes(source);
            byte[] win1252Bytes = Encoding.Convert(utf8, win1252, utf8Bytes);
            return win1252.GetString(win1252Bytes);
        }
    }

    
}
