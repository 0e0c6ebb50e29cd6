using SQLite;

namespace DortaZa
{
    public class SQLiteTableBase
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string Key { get; set; }

        public SQLiteTableBase()
        {
            // ID 0 means not yet stored, and SaveItem inserts such items.
            ID = 0;
        }

    }
}
