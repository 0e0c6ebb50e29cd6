using System;
using DortaZa;

namespace AppLib
{
    /// <summary>
    /// One message; Key is the server's post id.
    /// </summary>
    public class Post : SQLiteTableBase
    {
        /// <summary>
        /// Type and Direction hold PostType and PostFileDirection values stored as plain integers.
        /// </summary>
        public int Type { get; set; }
        public int Direction { get; set; }
        /// <summary>
        /// State holds either a download percentage from 0 to 99 or one of the negative
        /// PostFileState values.
        /// </summary>
        public int State { get; set; }
        public int Visibility { get; set; }
        public string Version { get; set; }
        public DateTime PostedAt { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string PostedBy { get; set; }
        public string PostedByUser { get; set; }
        public string Txt { get; set; }
        public string TxtEncoding { get; set; }
        public string ResId { get; set; }
        public string ResName { get; set; }
        public string FileSizeText { get; set; }
        public string FileExtension { get; set; }
        public string LocalImageFileName { get; set; }
        public int AudioDurationInMs { get; set; }
        public bool IsRatingEnabled { get; set; }
        public bool IsRead { get; set; }
    }
}
