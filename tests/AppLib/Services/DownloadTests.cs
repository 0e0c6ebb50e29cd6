using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Android.Content;
using AppLib;
using DortaZaTests;
using SkiaSharp;
using Xunit;
using Host = Android.App.Host;
using Service = Android.App.Service;

namespace AppLibTests.Services
{
    // A11: attachment downloads by FileSyncService from the message storage.
    public class DownloadTests : MsgAppTest
    {
        /// <summary>
        /// Served files are keyed by request path; a path with no entry gets a 404.
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        /// <summary>
        /// The gate starts open. Requests whose path ends in /slow wait on it for up to 10 s, which
        /// covers the lower-cased key "Slow".
        /// </summary>
        readonly ManualResetEventSlim gate = new ManualResetEventSlim(true);
        readonly TestServer storage;
        readonly List<(string post, int state)> progress = new List<(string, int)>();
        readonly InstituteDal dal;
        /// <summary>
        /// When set, files are sent chunked, with no content length.
        /// </summary>
        bool chunked;

        public DownloadTests()
        {
            storage = new TestServer(c =>
            {
                if (c.Request.Url.AbsolutePath.EndsWith("/slow")) gate.Wait(10000);
                byte[] data;
                if (files.TryGetValue(c.Request.Url.AbsolutePath, out data) && chunked) { c.Response.SendChunked = true; c.Response.OutputStream.Write(data); }
                else if (data != null) TestServer.Send(c, 200, data);
                else TestServer.Send(c, 404, "");
            });
            State.StorageUrlFormat = storage.Url;
            // The service adds to this list while the test reads it, so both sides lock it.
            State.OnPostDownloadProgress = (id, p) => { lock (progress) progress.Add((id, p)); };
            dal = OpenDb();
        }

        static byte[] Jpeg()
        {
            using (var bmp = new SKBitmap(64, 48))
            using (var img = SKImage.FromBitmap(bmp))
                return img.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        }

        void Post(string key, PostType type, byte[] data, string checksum = null)
        {
            // Every post starts in state -6. Its storage name is the lower-cased key, and its
            // local file is key + ".jpg" even for text posts.
            dal.SaveItem(new Post { Key = key, Type = (int)type, Direction = 1, State = -6, ResId = key.ToLower(), LocalImageFileName = key + ".jpg" });
            // This path must match the one the service requests for the post's ResId.
            if (data != null) files["/S1/CCX/Attachments/" + key.ToLower()] = data;
            // The checksum is optional; without one, no comparison is made against the data.
            if (checksum != null) dal.SaveItem(new PostFields { Key = key, FileChecksum = checksum });
        }

        void Send(string type, string key)
        {
            App.StartService(new Intent(App, typeof(FileSyncService)).PutExtra(DataLayerMessages.ExtraKeyProcessType, type).PutExtra(DataLayerMessages.ExtraKeyPostId, key));
        }

        void RunToEnd() { Assert.True(Host.RunUntil(() => !Service.IsRunning(typeof(FileSyncService)))); }

        PostFileState StateOf(string key) { return (PostFileState)dal.GetItem<Post>(key).State; }

        int[] ProgressOf(string key) { lock (progress) return progress.Where(p => p.post == key).Select(p => p.state).ToArray(); }

        string FileOf(string key, string dir = null) { return Path.Combine(dir ?? State.MessageFilesPath, key + ".jpg"); }

        [Fact]
        public void ImageAttachmentIsDownloadedCheckedAndThumbnailed()
        {
            byte[] jpeg = Jpeg();
            // A lower-case hex SHA-256 of the bytes is the checksum form that passes.
            Post("P1", PostType.Image, jpeg, Convert.ToHexString(SHA256.HashData(jpeg)).ToLower());
            int queuedWhileLoading = -1;
            // Records the queue size at the -4 report, proving the post is still queued while
            // loading.
            State.OnPostDownloadProgress = (id, p) => { lock (progress) progress.Add((id, p)); if (p == -4) queuedWhileLoading = Count("DownloadQueue"); };

            Send(DataLayerMessages.ProcessTypeAdd, "P1");
            RunToEnd();

            Assert.Equal(jpeg, File.ReadAllBytes(FileOf("P1")));
            using (var thumb = SKBitmap.Decode(FileOf("P1", State.ThumbnailImagesPath)))
                Assert.Equal((64, 48), (thumb.Width, thumb.Height));
            Assert.Equal(PostFileState.OnDevice_Downloading_Completed, StateOf("P1"));
            int[] states = ProgressOf("P1");
            // Reports run -3 and -4 first, then percentages from 0 to 99, and end with -2.
            Assert.Equal(new[] { -3, -4 }, states.Take(2));
            Assert.Equal(-2, states.Last());
            Assert.All(states.Skip(2).SkipLast(1), p => Assert.InRange(p, 0, 99));
            Assert.Equal((1, 0), (queuedWhileLoading, Count("DownloadQueue")));
            Assert.True(LocksFree());
            Assert.Equal("", State.BeingDownloadedPostId);
        }

        [Theory]
        [InlineData(true, "0000")]
        [InlineData(false, null)]
        public void FailedDownloadLeavesNoFileAndMarksError(bool served, string checksum)
        {
            // There are two failure routes: bytes served with a checksum that does not match, or
            // nothing served (404).
            Post("P1", PostType.Image, served ? Jpeg() : null, checksum);

            Send(DataLayerMessages.ProcessTypeAdd, "P1");
            RunToEnd();

            Assert.Equal(PostFileState.OnDevice_Downloading_Error, StateOf("P1"));
            Assert.Empty(Directory.GetFiles(State.MessageFilesPath, "P1*"));
            Assert.False(File.Exists(FileOf("P1", State.ThumbnailImagesPath)));
        }

        [Fact]
        public void AnAttachmentServedWithoutItsLengthIsDownloaded()
        {
            chunked = true;
            Post("P1", PostType.Text, new byte[] { 1, 2, 3 });

            Send(DataLayerMessages.ProcessTypeAdd, "P1");
            RunToEnd();

            Assert.Equal(PostFileState.OnDevice_Downloading_Completed, StateOf("P1"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(FileOf("P1")));
        }

        [Fact]
        public void QueuedDownloadsRunInTurnAndACancelledOneIsSkipped()
        {
            // With the gate closed, Slow blocks, so every later request queues behind it.
            gate.Reset();
            Post("Slow", PostType.Text, new byte[] { 1, 2, 3 });
            Post("P2", PostType.Image, Jpeg());
            Post("P3", PostType.Text, new byte[] { 4 });
            Post("P9", PostType.Text, new byte[] { 5 });

            Send(DataLayerMessages.ProcessTypeAdd, "Slow");
            Send(DataLayerMessages.ProcessTypeAdd, "P2");
            Send(DataLayerMessages.ProcessTypeAdd, "P3");
            // A second add of the same post queues it only once.
            Send(DataLayerMessages.ProcessTypeAdd, "P3");
            // Cancelling the queued P2 drops it and reports -5 after -3. P9 was never queued and
            // is only marked cancelled.
            Send(DataLayerMessages.ProcessTypeCancel, "P2");
            Send(DataLayerMessages.ProcessTypeCancel, "P9");
            Host.RunPending();

            // In ID order the queue holds the running Slow and a single P3.
            Assert.Equal(new[] { "Slow", "P3" }, dal.QueryRecords<DownloadQueue>("SELECT * FROM DownloadQueue ORDER BY ID").Select(q => q.Key));
            Assert.Equal(new[] { -3, -5 }, ProgressOf("P2"));
            Assert.Equal(PostFileState.OnDevice_Downloading_Cancelled, StateOf("P9"));
            Assert.True(Service.IsRunning(typeof(FileSyncService)));

            gate.Set();
            RunToEnd();

            Assert.Equal((PostFileState.OnDevice_Downloading_Completed, PostFileState.OnDevice_Downloading_Completed, PostFileState.OnDevice_Downloading_Cancelled),
                (StateOf("Slow"), StateOf("P3"), StateOf("P2")));
            Assert.False(File.Exists(FileOf("P2")));
            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(FileOf("P3")));
            Assert.Equal(0, Count("DownloadQueue"));
            Assert.True(LocksFree());
        }

        [Fact]
        public void CancelDuringTheDownloadEndsThePostCancelledWithNoFile()
        {
            gate.Reset();
            Post("Slow", PostType.Text, new byte[] { 1, 2, 3 });

            Send(DataLayerMessages.ProcessTypeAdd, "Slow");
            // The test waits until storage has seen the request, so the cancel arrives
            // mid-download.
            Assert.True(Host.RunUntil(() => storage.Count == 1));
            Send(DataLayerMessages.ProcessTypeCancel, "Slow");
            Host.RunPending();
            gate.Set();
            RunToEnd();

            Assert.Equal(PostFileState.OnDevice_Downloading_Cancelled, StateOf("Slow"));
            Assert.Equal(-5, ProgressOf("Slow").Last());
            Assert.Empty(Directory.GetFiles(State.MessageFilesPath, "Slow*"));
            Assert.Equal(0, Count("DownloadQueue"));
        }

        [Fact]
        public void CancelToAnIdleServiceMarksThePostAndStops()
        {
            Post("P1", PostType.Image, Jpeg());

            Send(DataLayerMessages.ProcessTypeCancel, "P1");
            RunToEnd();

            Assert.Equal(PostFileState.OnDevice_Downloading_Cancelled, StateOf("P1"));
        }

        public new void Dispose()
        {
            // The gate is opened before the server is disposed, so a blocked handler can return.
            gate.Set();
            storage.Dispose();
            base.Dispose();
        }
    }
}
