// Stand-in for Android.Media.MediaPlayer (Xamarin.Android): reads the duration from a WAV or MP4/M4A file; it plays nothing.
using System;
using System.IO;
using System.Text;

namespace Android.Media
{
    public class MediaPlayer : IDisposable
    {
        string path;

        public int Duration { get; private set; }

        public void SetDataSource(string path) { this.path = path; }

        /// <summary>An unreadable or unknown format fails as on Android (IOException: Prepare failed).</summary>
        public void Prepare()
        {
            byte[] data = File.ReadAllBytes(path);
            // Only WAV and MP4/M4A give a duration here; Android also prepares MP3, Ogg and other
            // formats, which fail in this stub.
            long ms = data.Length >= 12 && Ascii(data, 0, 4) == "RIFF" && Ascii(data, 8, 4) == "WAVE" ? WavDuration(data) : Mp4Duration(data, 0, data.Length);
            if (ms < 0) throw new IOException("Prepare failed.: status=0x1");
            Duration = (int)ms;
        }

        static string Ascii(byte[] d, int at, int n) { return Encoding.ASCII.GetString(d, at, n); }
        static uint U32(byte[] d, int at) { return (uint)(d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]); }
        static int Le32(byte[] d, int at) { return BitConverter.ToInt32(d, at); }

        static long WavDuration(byte[] d)
        {
            int byteRate = 0;
            for (int at = 12; at + 8 <= d.Length; at += 8 + Le32(d, at + 4) + (Le32(d, at + 4) & 1))
            {
                if (Ascii(d, at, 4) == "fmt ") byteRate = Le32(d, at + 16);
                else if (Ascii(d, at, 4) == "data" && byteRate > 0) return Le32(d, at + 4) * 1000L / byteRate;
            }
            return -1;
        }

        // the movie header ("mvhd" inside "moov") holds time scale and duration
        static long Mp4Duration(byte[] d, int start, int end)
        {
            for (int at = start; at + 8 <= end;)
            {
                long size = U32(d, at);
                string type = Ascii(d, at + 4, 4);
                if (size < 8 || at + size > end) return -1;
                if (type == "moov") return Mp4Duration(d, at + 8, at + (int)size);
                if (type == "mvhd")
                {
                    bool v1 = d[at + 8] == 1;
                    long scale = U32(d, at + (v1 ? 28 : 20));
                    long duration = v1 ? (long)U32(d, at + 32) << 32 | U32(d, at + 36) : U32(d, at + 24);
                    return scale == 0 ? -1 : duration * 1000 / scale;
                }
                at += (int)size;
            }
            return -1;
        }

        public void Dispose() { }
    }
}
