using System;
using System.Collections.Generic;
using SQLite;
namespace DortaZa
{
    /// <summary>
    /// Every public method locks on the context, so calls through one instance run one at a time.
    /// </summary>
    public class DataAccessLayer
    {
        readonly SQLiteConnection database;
        public SQLiteConnection Database
        {
            get
            {
                return database;
            }
        }
        readonly Android.Content.Context context;

        /// <summary>
        /// Opens (or creates) the database file; the application context is the lock.
        /// </summary>
        public DataAccessLayer(string dbPath, bool storeDateTimeAsTicks)
        {
            database = new SQLiteConnection(dbPath, storeDateTimeAsTicks);
            context = Android.App.Application.Context;
        }

        public T GetItem<T>(int id) where T : SQLiteTableBase, new()
        {
            lock (context)
            {
                // id is an int, so interpolation adds only digits. The table name is the class
                // name of T.
                string sQuery = $"select * from {typeof(T).Name} where id={id}";

                return QueryRecord<T>(sQuery);
            }
        }

        public T GetItem<T>(string key) where T : SQLiteTableBase, new()
        {
            lock (context)
            {
                // The key is bound as a parameter, not spliced into the SQL text.
                string sQuery = $"select * from {typeof(T).Name} where Key=?";

                return QueryRecord<T>(sQuery, key);
            }
        }


        public int SaveItem<T>(T item) where T : SQLiteTableBase
        {
            lock (context)
            {
                try
                {
                    // An ID of 0 marks a record not yet stored, so it is inserted. Any other ID
                    // updates that row in place.
                    if (item.ID != 0)
                    {
                        database.Update(item);
                        return item.ID;
                    }
                    else
                    {
                        // This returns Insert's result, not item.ID.
                        return database.Insert(item);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure returns 0, the same value as an unsaved ID.
                    return 0;
                }
            }
        }

        public List<T> QueryRecords<T>(string sQuery, params object[] args) where T : SQLiteTableBase, new()
        {
            lock (context)
            {
                return database.Query<T>(sQuery, args);
            }
        }

        public T QueryRecord<T>(string sQuery, params object[] args) where T : SQLiteTableBase, new()
        {
            lock (context)
            {
                List<T> results = database.Query<T>(sQuery, args);
                // No match gives a fresh T with ID 0 rather than null, so callers test ID instead
                // of null.
                if (results.Count > 0)
                    return results[0];
                else
                    return new T();
            }
        }

        public int Execute(string sQuery, params object[] args)
        {
            lock(context)
            {
                return database.Execute(sQuery, args);
            }
        }

        public T ExecuteScalerValue<T>(string sQuery, params object[] args)
        {
            lock (context)
            {
                return database.ExecuteScalar<T>(sQuery, args);
            }
        }
    }
}
