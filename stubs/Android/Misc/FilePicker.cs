// Stand-in for Xam.Plugin.FilePicker (Plugin.FilePicker): the run sets the file the user picks.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker.Abstractions
{
    public interface IFilePicker
    {
        Task<FileData> PickFile(string[] allowedTypes = null);
    }

    public class FileData : IDisposable
    {
        readonly Func<Stream> streamGetter;

        public FileData(string filePath, string fileName, Func<Stream> streamGetter, Action<bool> dispose = null)
        {
            FilePath = filePath;
            FileName = fileName;
            this.streamGetter = streamGetter;
        }

        public string FilePath { get; set; }
        public string FileName { get; set; }

        public byte[] DataArray
        {
            get
            {
                using (Stream stream = GetStream())
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        public Stream GetStream() { return streamGetter(); }
        public void Dispose() { }
    }
}

namespace Plugin.FilePicker
{
    public class FilePickerImplementation : IFilePicker
    {
        /// <summary>Host side: the file the user picks next; null when the user backs out of the picker.</summary>
        public static string PickedFilePath { get; set; }

        /// <summary>
        /// The allowed types are ignored here; the plugin limits what the picker offers by them.
        /// </summary>
        public Task<FileData> PickFile(string[] allowedTypes = null)
        {
            string path = PickedFilePath;
            if (path == null) return Task.FromResult<FileData>(null);
            return Task.FromResult(new FileData(path, Path.GetFileName(path), () => File.OpenRead(path)));
        }
    }

    public static class CrossFilePicker
    {
        static readonly Lazy<IFilePicker> implementation = new Lazy<IFilePicker>(() => new FilePickerImplementation());

        public static IFilePicker Current { get { return implementation.Value; } }
    }
}
