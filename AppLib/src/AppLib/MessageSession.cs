namespace AppLib
{
    /// <summary>
    /// The header of a sent message, serialised to JSON and encrypted with Utils.EncryptSessionString.
    /// </summary>
    public class MessageSession
    {
        public int AppPlatform { get; set; }
        public string SessionKey { get; set; }
        public int MsgGrpId { get; set; }
        public string InstKey { get; set; }
        public string InstCode { get; set; }
    }
}
