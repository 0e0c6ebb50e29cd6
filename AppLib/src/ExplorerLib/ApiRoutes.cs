namespace ExplorerLib
{
    /// <summary>
    /// Folders and files of the content bundle, under the app data folder.
    /// </summary>
    public static class ApiRoutes
    {
        // The downloaded zip is kept here until it is unpacked.
        public const string CacheDirectory = "cache";
        public const string EncryptedZipFilename = "bundle.zip";
        // The unpacked bundle: its .dat map, its version file and the encrypted assets.
        public const string AssetDirectoryName = "assets";
    }
}
