using BrivoTra.Services;
using System;
using System.IO;
using System.Windows;

namespace BrivoTra
{
    /// <summary>
    /// Reads the command line, "/gk &lt;game key&gt; [/duid &lt;id&gt;] [/resume]", then opens the
    /// splash window, which loads the configuration.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            for (int i = 0; i < e.Args.Length - 1; i++)
            {
                if (e.Args[i] == "/gk")
                    StateService.GameKey = e.Args[i + 1];
                if (e.Args[i] == "/duid")
                    StateService.RandDUID = e.Args[i + 1];
            }
            if (StateService.RandDUID == null)
                StateService.RandDUID = Guid.NewGuid().ToString("N");

            // A configuration beside the exe is read instead of the one for the game key.
            string overrideFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XMLOverride.xml");
            if (File.Exists(overrideFile))
                StateService.XMLURL = overrideFile;

            base.OnStartup(e);
        }
    }
}
