namespace AppLib
{
    /// <summary>
    /// The decrypted message token the page hands to the message screens.
    /// </summary>
    public class ServerMsgToken
    {
        public string InstCode { get; set; }
        public string InstKey { get; set; }
        public int MsgGrpId { get; set; }
        public string MsgGrpTitle { get; set; }
        public string MsgPrefix { get; set; }
    }
}
