namespace AppLib
{
    /// <summary>
    /// Uploads a message attachment as Base64; the answer names the stored resource.
    /// </summary>
    public class CreateMsgResource : MsgWebApiBase<CreateMsgResource.Request, CreateMsgResource.Response>
    {
        public class Request
        {
            public string b64Data { get; set; }
        }

        public class Response
        {
            public string postresname { get; set; }
        }

        public CreateMsgResource(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, nameof(CreateMsgResource), appInternalVersion, instCode)
        {
        }
    }
}
