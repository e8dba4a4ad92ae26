// Stand-in for Windows Script Host's shortcut objects (the COM type library IWshRuntimeLibrary),
// compiled only where the dotnet CLI builds the project and COM references can't be resolved.
// It has only the members ShortcutService calls; Save() writes the shortcut's fields as text to
// the shortcut's path, not a Windows .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string FullName;

        public string Description { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public void Save()
        {
            File.WriteAllLines(FullName, new string[]
            {
                "Description=" + Description,
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory
            });
        }
    }
}
