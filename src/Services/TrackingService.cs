/*
 * Builds analytics events as TrackingCall objects and sends them asynchronously to
 * StateService.TrackingURL. Each event method creates a call named for the event and adds its
 * custom values, which in most methods include the account and game account ids. It then passes
 * the call to Send, which issues a GET with the query string or a form-encoded POST. Progress
 * events are throttled through the Finished and Sent lists, so a value is sent only once and only
 * after an earlier call registered it as the next milestone. Exception returns early when
 * TrackingEnabled is false, and ExtractStop reports at most once per process.
 */
using BrivoTra.Classes;
using BrivoTra.Classes.XMLObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;

namespace BrivoTra.Services
{
    public static class TrackingService
    {
        /// <summary>
        /// Milestone percents that an earlier DownloadProgress call registered as the next expected
        /// value.
        /// </summary>
        static List<int> DownloadPercentFinished = new List<int>();

        static List<int> InstallPercentFinished = new List<int>();

        /// <summary>
        /// Percents already sent, so each milestone produces at most one event.
        /// </summary>
        static List<int> DownloadPercentSent = new List<int>();

        static List<int> InstallPercentSent = new List<int>();

        /// <summary>
        /// The helper's result for the current percent is registered as a milestone, and the event
        /// fires only when a later call hits a registered value exactly. For example, if
        /// GetNextDownloadProgress returns 10 for a call at 5, a later call at 10 sends once, while
        /// calls at 9 or 11 send nothing.
        /// </summary>
        internal static void DownloadProgress(int percent, double dlspeed, string ContainerPath)
        {
            int nextProgress = UtilService.GetNextDownloadProgress(percent);
            if (!DownloadPercentFinished.Contains(nextProgress))
            {
                DownloadPercentFinished.Add(nextProgress);
            }


            if (DownloadPercentFinished.Contains(percent) && !DownloadPercentSent.Contains(percent))
            {
                DownloadPercentSent.Add(percent);
                DownloadPercentFinished.Add(percent);
                TrackingCall call = TrackingCall.Create("DownloadProgress");
                call.AddCustomValue("dpercent", percent);
                call.AddCustomValue("dspeed", dlspeed);
                call.AddCustomValue("dcontainer", ContainerPath);
                call.AddCustomValue("accid", StateService.AccountId);
                call.AddCustomValue("gameaccid", StateService.GameAccountId);
                Send(call);
            }
        }

        /// <summary>
        /// Uses the same milestone scheme as DownloadProgress but keys it on file count. filesize
        /// is only reported and plays no part in the throttling.
        /// </summary>
        internal static void ExtractProgress(int filecount, int filesize)
        {
            int nextProgress = UtilService.GetNextInstallProgress(filecount);
            if (!InstallPercentFinished.Contains(nextProgress))
            {
                InstallPercentFinished.Add(nextProgress);
            }

            if (InstallPercentFinished.Contains(filecount) && !InstallPercentSent.Contains(filecount))
            {
                InstallPercentSent.Add(filecount);
                InstallPercentFinished.Add(filecount);
                TrackingCall call = TrackingCall.Create("ExtractProgress");
                call.AddCustomValue("fcdone", filecount);
                call.AddCustomValue("fsdone", filesize);
                call.AddCustomValue("accid", StateService.AccountId);
                call.AddCustomValue("gameaccid", StateService.GameAccountId);
                Send(call);
            }
        }

        internal static void SessionStart()
        {
            TrackingCall call = TrackingCall.Create("SessionStart");
            // Uses only the Hours part of the current UTC offset, so a zone at +5:30 is reported
            // as "5".
            call.AddCustomValue("tzone", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours.ToString());
            call.AddCustomValue("locale", UtilService.GetCountryCode());
            // Indexes 0 to 3, so GetOSVersions must return at least four entries, or an
            // IndexOutOfRangeException is thrown.
            string[] osVersions = UtilService.GetOSVersions();
            call.AddCustomValue("os", osVersions[0]);
            call.AddCustomValue("ver", osVersions[1]);
            call.AddCustomValue("bit", osVersions[2]);
            call.AddCustomValue("osfull", osVersions[3]);
            call.AddCustomValue("hwgpu", UtilService.GetGPU());
            call.AddCustomValue("hwcpu", UtilService.GetCPU());
            call.AddCustomValue("hwram", UtilService.GetRAM());
            call.AddCustomValue("hwuuid", UtilService.GetUUID());
            call.AddCustomValue("fromresume", StateService.CanResume);
            call.AddCustomValue("dnodeip", StateService.CDNNodeIP);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);

            foreach (KeyValuePair<string, string> keyValuePair in StateService.TrackingCustomValues)
            {
                call.AddCustomValue(keyValuePair.Key, keyValuePair.Value);
            }

            Send(call);
        }

        internal static void SessionEnd()
        {
            TrackingCall call = TrackingCall.Create("SessionClose");
            call.AddCustomValue("iscomplete", StateService.Finished);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void DownloadStart()
        {
            TrackingCall call = TrackingCall.Create("DownloadStart");
            // The install path is URL-encoded before it is added, while the byte counts are
            // converted to strings.
            call.AddCustomValue("ipath", HttpUtility.UrlEncode(StateService.LocalInstallPath));
            call.AddCustomValue("dstotal", StateService.TotalBytesNeedToDownload.ToString());
            call.AddCustomValue("dsdone", StateService.DownloadedBytes.ToString());
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void DownloadStop()
        {
            TrackingCall call = TrackingCall.Create("DownloadStop");
            Send(call);
        }

        internal static void DownloadComplete()
        {
            TrackingCall call = TrackingCall.Create("DownloadComplete");
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        /// <summary>
        /// For a WebException, errorcode is the numeric WebExceptionStatus value, and httpcode is
        /// the HTTP status name. httpcode becomes null when there is no response, for example on a
        /// name-resolution failure. Any other exception sends 0 for both.
        /// </summary>
        internal static void DownloadError(Exception error, XO_ContainerPart part)
        {
            TrackingCall call = TrackingCall.Create("DownloadError");
            call.AddCustomValue("uri", HttpUtility.UrlEncode(part.RemotePath));
            if (error is WebException)
            {
                WebException webEx = (WebException)error;
                call.AddCustomValue("errorcode", webEx.Status.GetHashCode());
                call.AddCustomValue("httpcode", ((HttpWebResponse)webEx.Response)?.StatusCode.ToString());
            }
            else
            {
                call.AddCustomValue("errorcode", 0);
                call.AddCustomValue("httpcode", 0);
            }
            call.AddCustomValue("errormsg", error.Message);
            Send(call);
        }

        internal static void ExtractStart(int files, long size)
        {
            TrackingCall call = TrackingCall.Create("ExtractStart");
            call.AddCustomValue("fctotal", files);
            call.AddCustomValue("fcdone", 0);
            call.AddCustomValue("fstotal", size);
            call.AddCustomValue("fsdone", 0);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void ExtractError(IOException e, string partname, string name)
        {
            TrackingCall call = TrackingCall.Create("ExtractError");
            call.AddCustomValue("pname", partname);
            call.AddCustomValue("fname", name);
            // Sends the HRESULT carried by the IOException, which is more specific than the
            // message alone.
            call.AddCustomValue("errorcode", Marshal.GetHRForException(e));
            call.AddCustomValue("errormsg", e.Message);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        /// <summary>
        /// This flag is never reset, so only the first ExtractStop call in the process sends an
        /// event.
        /// </summary>
        static bool ExtractStopped = false;

        internal static void ExtractStop(int files, long size, bool complete)
        {
            if (ExtractStopped) return;
            TrackingCall call = TrackingCall.Create("ExtractStop");
            call.AddCustomValue("fcdone", files);
            call.AddCustomValue("fsdone", size);
            call.AddCustomValue("iscomplete", complete);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
            ExtractStopped = true;
        }

        internal static void ExtractComplete()
        {
            TrackingCall call = TrackingCall.Create("ExtractComplete");
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void PrereqRunStart(string file)
        {
            TrackingCall call = TrackingCall.Create("PrereqRunStart");
            call.AddCustomValue("ename", file);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void PrereqRunEnd(string file, int exitcode)
        {
            TrackingCall call = TrackingCall.Create("PrereqRunEnd");
            call.AddCustomValue("ename", file);
            call.AddCustomValue("exitcode", exitcode);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void DownloadInstallSuccess()
        {
            TrackingCall call = TrackingCall.Create("DownloadInstallSuccess");
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void MenuClicked(string text, string url)
        {
            TrackingCall call = TrackingCall.Create("MenuClicked");
            call.AddCustomValue("lname", text);
            call.AddCustomValue("lurl", url);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        internal static void SliderClick(string text, string image, string url)
        {
            TrackingCall call = TrackingCall.Create("SliderClick");
            call.AddCustomValue("sname", text);
            call.AddCustomValue("surl", url);
            call.AddCustomValue("simage", image);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            Send(call);
        }

        /// <summary>
        /// GetFileLineNumber returns 0 when no debug symbols are available for the top frame of the
        /// exception's stack trace.
        /// </summary>
        internal static void Exception(Exception ex, string sErrType = "", string sErrLevel = "", string sMoreInfo = "")
        {
            if (!StateService.TrackingEnabled) return;
            int exLineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

            TrackingCall call = TrackingCall.Create("DownloaderExecutableException");
            call.AddCustomValue("type", sErrType);
            call.AddCustomValue("level", sErrLevel);
            call.AddCustomValue("exception", ex.Message);
            call.AddCustomValue("stacktrace", ex.StackTrace);
            call.AddCustomValue("line", exLineNumber);
            call.AddCustomValue("accid", StateService.AccountId);
            call.AddCustomValue("gameaccid", StateService.GameAccountId);
            call.AddCustomValue("more", sMoreInfo);

            Send(call);
        }

        /// <summary>
        /// Set by every Send and cleared by every completion. When requests overlap, it turns false
        /// as soon as the first one finishes.
        /// </summary>
        public static bool isSending = false;

        /// <summary>
        /// Creates a new WebClient per call and disposes it in the completion handler. The request
        /// runs asynchronously, so Send returns before the server answers. new Uri is built
        /// synchronously, though, and throws into the caller if TrackingURL is null or not
        /// absolute.
        /// </summary>
        private static void Send(TrackingCall call)
        {
            isSending = true;
            WebClient webclient = new WebClient();
            if (StateService.TrackingHTTPMethod == TrackingHTTPMethod.GET)
            {
                webclient.DownloadStringCompleted += (o, e) =>
                {
                    SendComplete(e, call);
                    webclient.Dispose();
                };

                // The query string is appended after a "?". TrackingURL must therefore carry no
                // query of its own, or the URL ends up with two "?" separators.
                webclient.DownloadStringAsync(new Uri(StateService.TrackingURL + "?" + call.GetQuerystring()));
            }
            else
            {
                webclient.UploadStringCompleted += (o, e) =>
                {
                    SendComplete(e, call);
                    webclient.Dispose();
                };
                // The POST body is the same query string, sent with the form-encoded content type
                // so the server can parse it as form fields.
                webclient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                webclient.UploadStringAsync(new Uri(StateService.TrackingURL), call.GetQuerystring());
            }
        }

        /// <summary>
        /// Both completion overloads only clear isSending. The result and any error in the event
        /// args are not inspected, so a failed send is neither reported nor retried.
        /// </summary>
        private static void SendComplete(DownloadStringCompletedEventArgs e, TrackingCall call)
        {
            isSending = false;
        }

        private static void SendComplete(UploadStringCompletedEventArgs e, TrackingCall call)
        {
            isSending = false;
        }
    }
}
