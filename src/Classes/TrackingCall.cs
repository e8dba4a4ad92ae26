/*
 * Builds the query string for one tracking event. Create fills the event name and game key, adds
 * the "sver" and "hwid" custom values, and takes the device id and two UTC timestamps. It computes
 * Hash from those fields, and GetQuerystring then joins the fixed fields with the custom values.
 */
using BrivoTra.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace BrivoTra.Classes
{
    public class TrackingCall 
    {
        internal string Event;
        internal string GameKey;
        internal string DUID;
        public string EventTime;
        public string Now;
        public string Hash;

        /// <summary>
        /// Names must be unique: Dictionary.Add throws on a repeated key, so a name that Create
        /// already set, such as "sver", can't be added again.
        /// </summary>
        private Dictionary<string, string> CustomValues = new Dictionary<string, string>();

        public TrackingCall()
        {

        }

        public static TrackingCall Create(string eventname)
        {
            var tc = new TrackingCall()
            {
                Event = eventname,
                GameKey = StateService.GameKey
            };

            tc.AddCustomValue("sver", MainWindow.DownloderVersion);
            tc.DUID = StateService.RandDUID;
            tc.Now = tc.UTCNow();
            tc.EventTime = tc.UTCNow();
            tc.UpdateHash();
            tc.AddCustomValue("hwid", UtilService.GenerateHWID());

            return tc;
        }

        public void AddCustomValue(string name, bool value)
        {
            this.CustomValues.Add(name, value ? "1" : "0");
        }
        public void AddCustomValue(string name, string value)
        {
            this.CustomValues.Add(name, value);
        }
        public void AddCustomValue(string name, int value)
        {
            this.CustomValues.Add(name, value.ToString());
        }
        /// <summary>
        /// Formatted with the invariant culture, so 1.5 is sent as "1.5" on every system.
        /// </summary>
        public void AddCustomValue(string name, double value)
        {
            this.CustomValues.Add(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static TrackingCall CreateFromLog(string log)
        {
            return new TrackingCall();
        }

        private void UpdateHash()
        {
            // Hash covers GameKey, DUID, EventTime and Now plus a fixed suffix, so a change to any
            // of them after this call is not reflected in it.
            this.Hash = UtilService.MD5(String.Concat(this.GameKey, this.DUID, this.EventTime, this.Now, "TRACKING_HASH_SALT"));
        }
        private string UTCNow()
        {
            // Fourteen digits from year to second, in UTC and the invariant culture.
            return DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
        private void UpadeNowTime()
        {
            this.Now = this.UTCNow();
        }
        internal string GetQuerystring()
        {
            // The fixed fields are inserted as they stand; only the custom values are URL-encoded.
            return String.Format("event={0}&gk={1}&duid={2}&tutc={3}&tutcnow={4}&hash={5}{6}", this.Event, this.GameKey, this.DUID, this.EventTime, this.Now, this.Hash, this.CustomValuesQS());
        }

        private string CustomValuesQS()
        {
            if (this.CustomValues.Count == 0) return "";
            string str = "";
            foreach (var cv in this.CustomValues)
            {
                // A null value is still sent, as an empty "key=", rather than being dropped.
                if (cv.Value != null)
                    str += "&" + cv.Key + "=" + HttpUtility.UrlEncode(cv.Value);
                else
                    str += "&" + cv.Key + "=";
            }
            return str;
        }
    }
}
