using DortaZa;

namespace AppLib
{
    /// <summary>
    /// Extra fields of a post, under the post's key.
    /// </summary>
    public class PostFields : SQLiteTableBase
    {
        public string FileChecksum { get; set; }
    }
}
