/*
 * Opens the app's SQLite database at a fixed path under the personal folder and brings its schema
 * up to version 3. InitializeDb reads a DbInfo row by key to learn the stored version. A fresh
 * database gets all its tables and indexes at once, while versions 1 and 2 are upgraded step by
 * step.
 */
using System;
using System.IO;
using DortaZa;
using ALmgn1RMbc5Ifmal5f;

namespace AppLib
{
    public class InstituteDal : DataAccessLayer
    {

        /// <summary>
        /// GetDbFilePath runs before the base constructor, so the folder is created before the base
        /// class receives the path.
        /// </summary>
        public InstituteDal() : base(GetDbFilePath(), false) { }

        /// <summary>
        /// Gets the file path to the database.
        /// </summary>
        /// <returns>The database file path.</returns>
        public static string GetDbFilePath()
        {
            string rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStringDecryptor.ReadDecryptedString(370));

            // Every call creates the folder if it is missing, so the returned path is usable even
            // on first launch.
            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            rootPath = Path.Combine(rootPath, ResourceStringDecryptor.ReadDecryptedString(392));

            return rootPath;
        }

        /// <summary>
        /// Returns false on every path. A stored version of 3 or more passes through with no
        /// change.
        /// </summary>
        public bool InitializeDb()
        {
            DbInfo dbInfo = new DbInfo();
            try
            {
                // Any failure, such as the table not existing yet, keeps the new instance at
                // Version 0, which triggers a full build.
                dbInfo = GetItem<DbInfo>(ResourceStringDecryptor.ReadDecryptedString(416));
            }
            catch (Exception) { }

            // A fresh build creates the current schema directly and records it as version 3,
            // skipping the upgrade steps.
            if (dbInfo.Version == 0)
            {
                Database.CreateTable<DownloadQueue>();
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(428), ResourceStringDecryptor.ReadDecryptedString(458), true);
                Database.CreateTable<Post>();
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(468), ResourceStringDecryptor.ReadDecryptedString(458), true);
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(468), new string[] { ResourceStringDecryptor.ReadDecryptedString(480) }, false);
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(468), new string[]{ ResourceStringDecryptor.ReadDecryptedString(500) }, false);
                Database.CreateTable<PostFields>();
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(516), ResourceStringDecryptor.ReadDecryptedString(458), true);
                Database.CreateTable<SynchronizedUpdates>();
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(540), ResourceStringDecryptor.ReadDecryptedString(458), true);
                Database.CreateTable<SyncState>();
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(582), ResourceStringDecryptor.ReadDecryptedString(458), true);
                Database.CreateTable<SyncUpdate>();
                Database.CreateIndex(ResourceStringDecryptor.ReadDecryptedString(604), ResourceStringDecryptor.ReadDecryptedString(458), true);
                // The DbInfo table is created last, just before saving the row that marks the
                // build as complete.
                Database.CreateTable<DbInfo>();
                dbInfo.Key = ResourceStringDecryptor.ReadDecryptedString(416);
                dbInfo.Version = 3;
                SaveItem(dbInfo);
                return false;
            }

            // These ifs are chained, not exclusive. A stored version 1 creates Post and saves 2,
            // then falls into the next block, creates SynchronizedUpdates and SyncUpdate, and
            // saves 3 in the same call.
            if (dbInfo.Version == 1)
            {
                Database.CreateTable<Post>();
                dbInfo.Version = 2;
                SaveItem(dbInfo);
            }

            if (dbInfo.Version == 2)
            {
                Database.CreateTable<SynchronizedUpdates>();
                Database.CreateTable<SyncUpdate>();
                dbInfo.Version = 3;
                SaveItem(dbInfo);
            }
            return false;
        }
    }
}
