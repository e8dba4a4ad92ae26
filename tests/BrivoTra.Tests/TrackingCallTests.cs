using BrivoTra.Classes;
using Xunit;

namespace BrivoTra.Tests
{
    public class TrackingCallTests
    {
        /// <summary>
        /// Custom values follow the core fields URL-encoded; a bool goes as 1 or 0, a null as an
        /// empty value.
        /// </summary>
        [Fact]
        public void GetQuerystring_EncodesCustomValuesAfterTheCoreFields()
        {
            TrackingCall call = new TrackingCall();
            call.AddCustomValue("ipath", "C:\\Games\\A & B");
            call.AddCustomValue("iscomplete", true);
            call.AddCustomValue("httpcode", (string)null);

            Assert.Equal("event=&gk=&duid=&tutc=&tutcnow=&hash=&ipath=C%3a%5cGames%5cA+%26+B&iscomplete=1&httpcode=", call.GetQuerystring());
        }
    }
}
