using DortaZa;

namespace AppLib
{
    /// <summary>
    /// An update already taken from the server's list.
    /// </summary>
    public class SynchronizedUpdates : SQLiteTableBase
    {
        public bool IsPublic { get; set; }
    }
}
