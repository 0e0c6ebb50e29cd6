/*
 * Table row holding the schema version; a new instance starts at 0.
 */
using DortaZa;

namespace AppLib
{
    public class DbInfo : SQLiteTableBase
    {
        public int Version { get; set; }

        public DbInfo()
        {
            this.Version = 0;
        }
    }
}
