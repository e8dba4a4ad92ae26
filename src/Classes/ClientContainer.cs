namespace BrivoTra.Classes
{
    /// <summary>
    /// The sizes and install mode of the game's client container, from the ClientContainer element.
    /// </summary>
    public class ClientContainer
    {
        public long ContainerDownloadSize;
        public long ClientInstallSize;
        public bool InstallAfterExtract;
    }
}
