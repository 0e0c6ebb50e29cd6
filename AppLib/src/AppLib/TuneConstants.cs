namespace AppLib
{
    /// <summary>
    /// These are compared with the result of DownloadFileAsync. Only 200 means the bundle arrived
    /// in full.
    /// </summary>
    public static class TuneConstants
    {
        public const int HTTP_CODE_200 = 200;
        public const int HTTP_CODE_416 = 416;
    }
}
