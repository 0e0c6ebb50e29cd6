namespace AppLib
{
    /// <summary>
    /// Sends a message: msgHeader is the encrypted MessageSession, msgType TEXT, BLOB or FILE.
    /// </summary>
    public class SendPublicMsg : MsgWebApiBase<SendPublicMsg.Request, object>
    {
        public class Request
        {
            public string msgHeader { get; set; }
            public string msgType { get; set; }
            public string msgTextB64 { get; set; }
            public string msgResId { get; set; }
            public string msgResName { get; set; }
            public string msgResSize { get; set; }
        }

        public SendPublicMsg(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, nameof(SendPublicMsg), appInternalVersion, instCode)
        {
        }
    }
}
