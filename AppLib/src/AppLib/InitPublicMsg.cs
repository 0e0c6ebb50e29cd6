namespace AppLib
{
    /// <summary>
    /// Opens a sending session; the answer carries its key.
    /// </summary>
    public class InitPublicMsg : MsgWebApiBase<object, InitPublicMsg.Response>
    {
        public class Response
        {
            public string sessionkey { get; set; }
        }

        public InitPublicMsg(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, nameof(InitPublicMsg), appInternalVersion, instCode)
        {
        }
    }
}
