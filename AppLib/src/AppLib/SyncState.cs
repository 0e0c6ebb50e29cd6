using DortaZa;

namespace AppLib
{
    /// <summary>
    /// Where and from which point the private and public update lists are read.
    /// </summary>
    public class SyncState : SQLiteTableBase
    {
        public string Source { get; set; }
        public string PublicSource { get; set; }
        public string IndexToken { get; set; }
        public string PublicIndexToken { get; set; }
        public string LastSyncToken { get; set; }
        public string PublicLastSyncToken { get; set; }
    }
}
