namespace PxErp
{
    /// <summary>
    /// The web shell's pages are served from the local bundle under LocalFileProtocol + the home
    /// page name + ".app-host.example", as the fragment's WebSource names them.
    /// </summary>
    public static class Constants
    {
        public const string LocalFileProtocol = "https://";
        public const string HomePageRelativePath = "/index.html";
    }
}
