namespace PxErp
{
    /// <summary>
    /// The web shell's pages are served from the local bundle under https://{home page name}.app-host.example.
    /// </summary>
    public static class Constants
    {
        public const string LocalFileProtocol = "https://";
        public const string HomePageRelativePath = "/index.html";
    }
}
