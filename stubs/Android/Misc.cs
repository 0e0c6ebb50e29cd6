// Stand-in for Android.Net.Uri, Android.Provider, Android.Database cursors and the Android.Manifest / Android.Resource constants.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Uri = Android.Net.Uri;

namespace Android
{
    public static partial class Manifest
    {
        public static partial class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    public static partial class Resource
    {
        public static partial class Id { public const int Home = 16908332; }
        public static partial class Layout { public const int SimpleSpinnerDropDownItem = 17367049; }
    }
}

namespace Android.Net
{
    /// <summary>scheme://authority/path?query#fragment, kept as given; Path is decoded.</summary>
    public partial class Uri : Java.Lang.Object
    {
        readonly string s;
        Uri(string s) { this.s = s; }

        public static Uri Parse(string uriString) { return new Uri(uriString); }
        public static Uri FromFile(Java.IO.File file) { return Parse("file://" + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString))); }

        string Part(bool path)
        {
            int colon = s.IndexOf(':'), end = s.IndexOfAny(new[] { '?', '#' });
            string rest = s.Substring(colon + 1, (end < 0 ? s.Length : end) - colon - 1);
            if (!rest.StartsWith("//")) return path ? rest : null;
            int slash = rest.IndexOf('/', 2);
            return path ? (slash < 0 ? "" : rest.Substring(slash)) : rest.Substring(2, (slash < 0 ? rest.Length : slash) - 2);
        }

        public string Scheme { get { int c = s.IndexOf(':'); return c < 0 ? null : s.Substring(0, c); } }
        public string Authority => Part(false);
        public string Host => Authority;
        public string EncodedPath => Part(true);
        public string Path => EncodedPath == null ? null : System.Uri.UnescapeDataString(EncodedPath);
        public IList<string> PathSegments => EncodedPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();
        public string LastPathSegment => PathSegments.LastOrDefault();

        public override string ToString() { return s; }
        public override bool Equals(object obj) { return obj is Uri u && u.s == s; }
        public override int GetHashCode() { return s.GetHashCode(); }
    }
}

namespace Android.Provider
{
    public static partial class DocumentsContract
    {
        public static bool IsDocumentUri(Context context, Uri uri)
        {
            return uri != null && uri.Scheme == "content" && uri.PathSegments.Count == 2 && uri.PathSegments[0] == "document";
        }

        public static string GetDocumentId(Uri documentUri)
        {
            var p = documentUri.PathSegments;
            if (p.Count < 2 || p[0] != "document") throw new ArgumentException("Invalid URI: " + documentUri);
            return p[1];
        }
    }

    public static partial class MediaStore
    {
        public static partial class Images
        {
            public static partial class Media { public static Uri ExternalContentUri => Uri.Parse("content://media/external/images/media"); }
            public static partial class ImageColumns { public const string Data = "_data"; }
        }
        public static partial class Video
        {
            public static partial class Media { public static Uri ExternalContentUri => Uri.Parse("content://media/external/video/media"); }
        }
        public static partial class Audio
        {
            public static partial class Media { public static Uri ExternalContentUri => Uri.Parse("content://media/external/audio/media"); }
        }
        public static partial class Files
        {
            public static partial class FileColumns { public const string Data = "_data"; }
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndexOrThrow(string columnName);
        string GetString(int columnIndex);
        void Close();
    }

    public partial class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<object[]> rows = new List<object[]>();
        int position = -1;

        public MatrixCursor(string[] columnNames) { columns = columnNames; }
        public void AddRow(object[] columnValues) { rows.Add(columnValues); }
        public int Count => rows.Count;
        public bool MoveToFirst() { position = 0; return rows.Count > 0; }
        public bool MoveToNext() { position++; return position < rows.Count; }

        public int GetColumnIndexOrThrow(string columnName)
        {
            int i = Array.IndexOf(columns, columnName);
            if (i < 0) throw new ArgumentException("column '" + columnName + "' does not exist");
            return i;
        }

        public string GetString(int columnIndex)
        {
            if (position < 0 || position >= rows.Count) throw new Java.Lang.RuntimeException("Index " + position + " requested, with a size of " + rows.Count);
            return rows[position][columnIndex]?.ToString();
        }

        public void Close() { }
    }
}
