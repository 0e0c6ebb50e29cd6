namespace AppLib
{
    /// <summary>
    /// Asks for the index token the update lists are first read from.
    /// </summary>
    public class GetBaseIndex : MsgWebApiBase<object, GetBaseIndex.Response>
    {
        public class Response
        {
            public string bi { get; set; }
        }

        public GetBaseIndex(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, nameof(GetBaseIndex), appInternalVersion, instCode)
        {
        }
    }
}
