using DortaZa;

namespace AppLib
{
    /// <summary>
    /// An update still to be processed; RetryCount counts the attempts that found no post.
    /// </summary>
    public class SyncUpdate : SQLiteTableBase
    {
        public bool IsPublic { get; set; }
        public int RetryCount { get; set; }
    }
}
