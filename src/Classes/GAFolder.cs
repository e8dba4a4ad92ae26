using System.Collections.Generic;

namespace BrivoTra.Classes
{
    /// <summary>
    /// One folder of a GA archive's tree, with its files and child folders.
    /// </summary>
    public class GAFolder
    {
        public string Name;
        public List<GAFile> Files = new List<GAFile>();
        public List<GAFolder> Folders = new List<GAFolder>();

        public GAFolder(string name)
        {
            Name = name;
        }

        public void AddFile(GAFile file)
        {
            Files.Add(file);
        }

        /// <summary>
        /// Returns the child folder of that name, and adds it first when there is none.
        /// </summary>
        public GAFolder CreateFolder(string name)
        {
            GAFolder folder = this[name];
            if (folder == null)
            {
                folder = new GAFolder(name);
                Folders.Add(folder);
            }
            return folder;
        }

        /// <summary>
        /// The child folder of that name, or null.
        /// </summary>
        public GAFolder this[string name]
        {
            get
            {
                return Folders.Find(folder => folder.Name == name);
            }
        }
    }
}
