/*
 * Declares no members of its own; its table shape comes from SQLiteTableBase.
 */
using DortaZa;

namespace AppLib
{
    public class DownloadQueue : SQLiteTableBase
    {
    }
}
