namespace AppLib
{
    /// <summary>
    /// Asks where the private and public update lists of a registered user are.
    /// </summary>
    public class GetUpdatesUrl : MsgWebApiBase<GetUpdatesUrl.Request, GetUpdatesUrl.Response>
    {
        public class Request
        {
            public string mobileNo { get; set; }
            public string key { get; set; }
        }

        public class Response
        {
            public string url { get; set; }
            public string publicurl { get; set; }
        }

        public GetUpdatesUrl(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, nameof(GetUpdatesUrl), appInternalVersion, instCode)
        {
        }
    }
}
