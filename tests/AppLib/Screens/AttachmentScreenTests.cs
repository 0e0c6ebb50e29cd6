using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Android.App;
using Android.Content;
using Android.Widget;
using AppLib;
using Plugin.FilePicker;
using SkiaSharp;
using Xunit;
using Uri = Android.Net.Uri;

namespace AppLibTests.Screens
{
    // A2 (GalleryPhotoMessageBase) and A3 (FileMessageBase) against the stub server.
    public class AttachmentScreenTests : ServerTest
    {
        /// <summary>
        /// Fills the bitmap with one colour. With noise, the fixed seed gives the same random
        /// pixels on every run, and Unpremul lets any byte stand as a pixel without alpha
        /// constraints. Random pixels barely compress, so 1280×1280×4 = 6,553,600 raw bytes stay
        /// large after encoding.
        /// </summary>
        static byte[] Image(int w, int h, SKEncodedImageFormat format, bool noise = false)
        {
            using (var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, noise ? SKAlphaType.Unpremul : SKAlphaType.Premul)))
            {
                bmp.Erase(new SKColor(40, 90, 200));
                if (noise)
                {
                    var px = new byte[w * h * 4];
                    new Random(1).NextBytes(px);
                    Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
                }
                using (var data = bmp.Encode(format, 90)) return data.ToArray();
            }
        }

        static void Grant() { Host.GrantedPermissions.Add(Android.Manifest.Permission.ReadExternalStorage); }

        /// <summary>The user picks the file in the gallery; true when the screen then prompts with the thumbnail.</summary>
        static bool Pick(string path)
        {
            Host.AnswerActivityResult(Result.Ok, new Intent { Data = Uri.Parse("file://" + path) });
            return Host.RunUntil(() => Host.LastDialog is Dialog d && d.IsShowing && d.View != null);
        }

        [Fact]
        public void A2_APhotoFromTheGalleryIsCompressedThumbnailedConfirmedUploadedAndSentAsFile()
        {
            string src = File("pic.JPG", Image(2600, 1400, SKEncodedImageFormat.Jpeg));
            var a = Host.Launch<PhotoScreen>(With<PhotoScreen>());
            Host.AnswerPermissions(true);
            Assert.Equal("Storage permission granted.", LastToast);
            Assert.Equal(Intent.ActionChooser, Assert.Single(Host.StartedActivities).Action);
            Assert.True(Pick(src));
            Assert.Contains("P", Host.LastDialog.Message);
            Assert.NotNull(Host.LastDialog.View.FindViewById<ImageView>(PhotoScreen.Thumb).Drawable);
            // The "-tn" name sorts before the plain one, so descending order puts the full copy at
            // index 0 and its thumbnail at index 1.
            var copies = Directory.GetFiles(Temp).Select(Path.GetFileName).OrderByDescending(n => n).ToArray();
            Assert.Matches(@"^\d{17}\.jpg$", copies[0]);
            Assert.Equal(copies[0].Replace(".jpg", "-tn.jpg"), copies[1]);
            Tap(DialogButtonType.Positive);
            Assert.True(Host.RunUntil(() => a.IsFinishing));
            var m = Assert.Single(Server.Messages);
            Assert.Equal(("FILE", "P", copies[0], 7L, "IC", "KEY"), (m.Type, m.Text, m.ResName, m.MsgGrpId, m.InstCode, m.InstKey));
            byte[] sent = Server.Resources[m.ResId];
            // The size is that of the uploaded, compressed bytes, not of the source file.
            Assert.Equal(Utils.GetFileSizeInWord(sent.Length), m.ResSize);
            // 2600×1400 is scaled by a quarter on each side to 650×350.
            using (var img = SKBitmap.Decode(sent)) Assert.Equal((650, 350), (img.Width, img.Height));
            Assert.Empty(Directory.GetFiles(Temp));
            // Only the working copies in Temp are removed; the picked original stays.
            Assert.True(System.IO.File.Exists(src));
        }

        [Fact]
        public void A2_APhotoStillOver5MBAfterCompressionIsRefusedAndTheScreenStays()
        {
            // Granting ahead of launch skips the permission request the first test answers.
            Grant();
            string src = File("noise.png", Image(1280, 1280, SKEncodedImageFormat.Png, noise: true));
            var a = Host.Launch<PhotoScreen>();
            Assert.True(Pick(src));
            Tap(DialogButtonType.Positive);
            Assert.Equal("현재 첨부파일 전송 시 5MB 이상의 첨부자료를 지원하지 않습니다.", LastToast);
            // Drains queued work so that a late Finish would show before the next assertion.
            Host.RunPending();
            Assert.False(a.IsFinishing);
            Assert.Empty(Server.Resources);
            Assert.Empty(Server.Messages);
        }

        [Theory]
        [InlineData("a.gif", true, "Only .jpg or .png files are supported.")]
        [InlineData("noext", true, "Only .jpg or .png files are supported.")]
        [InlineData("gone.png", false, "Cannot open the selected file.")]
        [InlineData(null, false, null)]
        public void A2_APickThatIsNotAnExistingJpgOrPngOrNoPickClosesTheScreen(string name, bool exists, string toast)
        {
            Grant();
            // The null case only needs a non-null name for Path.Combine; its path is never picked.
            string path = Path.Combine(Host.ExternalStorageDir, name ?? "x");
            // "gone.png" is not created, so the pick points at a missing file.
            if (exists) File(name, Image(10, 10, SKEncodedImageFormat.Png));
            var a = Host.Launch<PhotoScreen>();
            Assert.Single(Host.StartedActivities);
            if (name == null) Host.AnswerActivityResult(Result.Canceled, null);
            else Host.AnswerActivityResult(Result.Ok, new Intent { Data = Uri.Parse("file://" + path) });
            Host.RunPending();
            Assert.True(a.IsFinishing);
            Assert.Equal(toast, LastToast);
            Assert.Empty(Directory.GetFiles(Temp));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A2_CancelAtThePhotoPromptDeletesTheCopiesAndCloses(bool readable)
        {
            Grant();
            string src = File("p.png", readable ? Image(50, 40, SKEncodedImageFormat.Png) : Encoding.UTF8.GetBytes("not an image"));
            var a = Host.Launch<PhotoScreen>();
            Assert.True(Pick(src));
            // Bytes that do not decode as an image leave only the copy, with no thumbnail.
            Assert.Equal(readable ? 2 : 1, Directory.GetFiles(Temp).Length);
            Tap(DialogButtonType.Negative);
            Assert.True(a.IsFinishing);
            Assert.Empty(Directory.GetFiles(Temp));
            Assert.Empty(Server.Messages);
        }

        [Fact]
        public void A3_AFilePickedIsConfirmedUploadedAndSentWithTheTokensPrefix()
        {
            Grant();
            byte[] body = Encoding.UTF8.GetBytes("report body");
            FilePickerImplementation.PickedFilePath = File("report.pdf", body);
            var a = Host.Launch<FileScreen>(With<FileScreen>());
            Assert.True(Prompt("Phidden-8196report.pdfhidden-8226"));
            Assert.True(System.IO.File.Exists(Path.Combine(Temp, "report.pdf")));
            Tap(DialogButtonType.Positive);
            Assert.True(Host.RunUntil(() => a.IsFinishing));
            Assert.Equal("hidden-8558", LastToast);
            var m = Assert.Single(Server.Messages);
            // "report body" is 11 bytes, hence "11 B".
            Assert.Equal(("hidden-6306", "P", "report.pdf", "11 B", 7L, "KEY"), (m.Type, m.Text, m.ResName, m.ResSize, m.MsgGrpId, m.InstKey));
            Assert.Equal(body, Server.Resources[m.ResId]);
            Assert.Empty(Directory.GetFiles(Temp));
        }

        [Fact]
        public void A3_AFileOver10MBIsRefusedItsCopyDeletedAndTheScreenStays()
        {
            Grant();
            // 10 × 1024 × 1024 + 1 = 10,485,761 bytes, one byte over the limit.
            FilePickerImplementation.PickedFilePath = File("big.bin", new byte[10 * 1024 * 1024 + 1]);
            var a = Host.Launch<FileScreen>();
            Tap(DialogButtonType.Positive);
            Assert.Equal("hidden-8282", LastToast);
            Assert.False(a.IsFinishing);
            Assert.Empty(Directory.GetFiles(Temp));
            Assert.Empty(Server.Resources);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFailedUploadShowsItsToastAndKeepsTheScreen(bool photo)
        {
            Grant();
            // No route is mapped under /gone, so the stub server answers the upload with 404.
            App.MainAppState.ApiUrl = Server.BaseUrl + "/gone";
            string src = File("s.png", Image(30, 30, SKEncodedImageFormat.Png));
            Android.App.Activity a;
            if (photo) { a = Host.Launch<PhotoScreen>(); Assert.True(Pick(src)); }
            else { FilePickerImplementation.PickedFilePath = src; a = Host.Launch<FileScreen>(); }
            Tap(DialogButtonType.Positive);
            string toast = photo ? "오류가 발생하였습니다. (404)" : "hidden-8398";
            Assert.True(Host.RunUntil(() => LastToast == toast));
            Host.RunPending();
            Assert.False(a.IsFinishing);
            Assert.Empty(Server.Messages);
        }

        [Theory]
        [InlineData(false, "Storage permission denied.")]
        [InlineData(true, "no")]
        public void DeniedStoragePermissionClosesTheScreenWithoutAPicker(bool file, string toast)
        {
            // A pickable file is set so that only the denial can keep the picker from opening.
            FilePickerImplementation.PickedFilePath = File("f.png", Image(10, 10, SKEncodedImageFormat.Png));
            Android.App.Activity a = file ? Host.Launch<FileScreen>() : Host.Launch<PhotoScreen>();
            Assert.False(a.IsFinishing);
            Host.AnswerPermissions(false);
            Host.RunPending();
            Assert.True(a.IsFinishing);
            Assert.Equal(toast, LastToast);
            Assert.Empty(Host.StartedActivities);
            Assert.Empty(Host.Dialogs);
        }

        [Fact]
        public void A3_BackingOutOfTheFilePickerClosesTheScreen()
        {
            Grant();
            var a = Host.Launch<FileScreen>();
            Assert.True(a.IsFinishing);
            Assert.Empty(Host.Dialogs);
        }
    }
}
