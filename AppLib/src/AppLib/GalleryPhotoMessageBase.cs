/*
 * Lets the user pick one gallery image and posts it as a file message through three server calls.
 * OnCreate can restore a decrypted session token that carries institution fields, a group id and a
 * text prefix. Init reads the temp folder and runs the storage permission check, and every outcome
 * of that check goes to OnReadGalleryDataPermission. A granted status opens the system image
 * chooser; its result is validated, copied into the temp folder, compressed, thumbnailed and shown
 * in a confirm dialog. Confirming runs ExecuteImagePost, which uploads the bytes, opens a message
 * session and sends the message; cancelling deletes the copies.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json;

using DortaZa;

namespace AppLib
{
    /// <summary>
    /// Request code 1 is used for the storage permission request and 2 for the image chooser, and
    /// the result handlers below key on those values.
    /// </summary>
    public class GalleryPhotoMessageBase : DortaZa.Activity
    {
        /// <summary>
        /// Cleared just before the chooser is launched and set again by OnResume, so after the
        /// image work finishes it tells whether the activity has come back to the foreground.
        /// </summary>
        public bool IsOnResumeCompleted { get; set; }
        public string TempStoragePath { get; set; }
        /// <summary>
        /// Layout id inflated for the confirm dialog and the ImageView id inside it;
        /// OnActivityResult uses both without checks, so they must be set before an image result
        /// arrives.
        /// </summary>
        public int ImagePostPromptResId { get; set; }
        public int ImgPromptResId { get; set; }
        /// <summary>
        /// Held so OnStop can dismiss an open dialog; each button handler nulls it first, so a
        /// dialog that is already closed is not dismissed again.
        /// </summary>
        DortaZa.SimpleAlertDialog SimpleAlert;

        /// <summary>
        /// Stays null when no token extra is passed or when the decoded token lacks InstKey or
        /// InstCode; later code then falls back to empty institution fields, group 0 and no text
        /// prefix.
        /// </summary>
        ServerMsgToken MyServerMsgToken;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A decryption or JSON failure lands in the catch, which shows a toast and finishes; a
            // token that parses but has an empty InstKey or InstCode is dropped silently.
            if (!string.IsNullOrEmpty(Intent.GetStringExtra(StrLib.SESSION_TOKEN)))
            {
                try
                {
                    ServerMsgToken tok = JsonConvert.DeserializeObject<ServerMsgToken>(Utils.DecryptSessionString(Intent.GetStringExtra(StrLib.SESSION_TOKEN)));
                    if (!string.IsNullOrEmpty(tok.InstKey) && !string.IsNullOrEmpty(tok.InstCode))
                    {
                        MyServerMsgToken = tok;
                    }
                }
                catch (Exception)
                {
                    ShowToast("Invalid ServerMsgToken.", ToastLength.Short, GravityFlags.Bottom);
                    Finish();
                }
            }
        }

        /// <summary>
        /// Entry point of the pick flow, since OnCreate does not call it; TempStoragePath has to be
        /// set here before a picked image is copied into it.
        /// </summary>
        public void Init()
        {
            TempStoragePath = ((DortaZa.Application)Application).MainAppState.TempStoragePath;
            CheckReadGalleryDataPermission();
        }

        protected override void OnResume()
        {
            base.OnResume();
            IsOnResumeCompleted = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (SimpleAlert != null)
            {
                SimpleAlert.Dismiss();
            }
        }

        public void CheckReadGalleryDataPermission()
        {
            // Below API 23 storage permission is granted at install time, so the chooser opens
            // directly with status 0; status 1 means already granted, and the request path reports
            // back through OnRequestPermissionsResult.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                if (CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted)
                {
                    OnReadGalleryDataPermission(1);
                }
                else
                {
                    RequestPermissions(new string[] { Android.Manifest.Permission.ReadExternalStorage }, 1);
                }
            }
            else
            {
                OnReadGalleryDataPermission(0);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, [Android.Runtime.GeneratedEnum] string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {

            if (requestCode == 1)
            {
                // An empty result array, as when the request is interrupted, counts as a denial
                // and finishes the activity.
                if (grantResults.Length >= 1)
                {
                    if (grantResults[0] == Permission.Granted)
                    {
                        // 스토리지 권한 획득
                        Android.Widget.Toast.MakeText(this.Application, "Storage permission granted.", Android.Widget.ToastLength.Short).Show();
                        OnReadGalleryDataPermission(2);
                    }
                    else
                    {
                        // reject
                        Android.Widget.Toast.MakeText(this.Application, "Storage permission denied.", Android.Widget.ToastLength.Short).Show();
                        OnReadGalleryDataPermission(3);
                    }
                }
                else
                {
                    OnReadGalleryDataPermission(3);
                }
            }
        }

        /// <summary>
        /// Status 0, 1 and 2 (pre-M, already granted, granted now) all open the chooser; any other
        /// value, in practice 3 for denied, finishes the activity.
        /// </summary>
        public void OnReadGalleryDataPermission(int status)
        {
            Intent intent;

            switch (status)
            {
                case 0:
                case 1:
                case 2:
                    // Cleared here so OnActivityResult can tell whether OnResume has run again
                    // after the chooser returns.
                    IsOnResumeCompleted = false;
                    intent = new Intent();
                    intent.SetType("image/*");
                    intent.SetAction(Intent.ActionGetContent);
                    StartActivityForResult(Intent.CreateChooser(intent, "Select Image"), 2);
                    break;

                default:
                    Finish();
                    break;
            }
        }

        /// <summary>
        /// The method is async void, so its awaits let the lifecycle carry on; this is why
        /// IsOnResumeCompleted is read only after the image work.
        /// </summary>
        protected async override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            string imgFilePath = "";
            string imgFileName = "";
            string extName = "";
            bool result = false;

            base.OnActivityResult(requestCode, resultCode, data);

            // Starts true, and each failed check flips it to false; a cancelled chooser, a null
            // Uri, an unresolvable path, a missing file or a wrong extension all end in Finish.
            result = true;

            if (requestCode == 2 && resultCode == Android.App.Result.Ok)
            {
                if (data != null && data.Data != null)
                {
                    imgFilePath = DortaZa.FileUtils.GetAbsoluteFilePathFromUri(data.Data, this);

                    if (!string.IsNullOrEmpty(imgFilePath))
                    {
                        if (File.Exists(imgFilePath))
                        {
                            imgFileName = Path.GetFileName(imgFilePath);
                            extName = "";

                            // The extension is everything from the last dot, trimmed and
                            // lowercased: "Photo.JPG" gives ".jpg", "a.tar.png" gives ".png", and
                            // a name without a dot gives "" and is rejected.
                            int dotIndex = imgFileName.LastIndexOf('.');
                            if (dotIndex > -1)
                            {
                                extName = imgFileName.Substring(dotIndex).Trim().ToLower();
                            }

                            if (extName == ".jpg" || extName == ".png" || extName == ".jpeg")
                            {
                                // pass
                            }
                            else
                            {
                                Toast.MakeText(Application, "Only .jpg or .png files are supported.", ToastLength.Short).Show();
                                result = false;
                            }
                        }
                        else
                        {
                            Toast.MakeText(Application, "Cannot open the selected file.", ToastLength.Short).Show();
                            result = false;
                        }
                    }
                    else
                    {
                        Toast.MakeText(Application, "Cannot open the selected file.", ToastLength.Short).Show();
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }

            if (result)
            {
                // The millisecond UTC timestamp gives the copy a 17-digit name, and the thumbnail
                // shares it plus "-tn", so compression works on the copy rather than on the picked
                // file.
                string timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");

                string dstImgFileName = timestamp + extName;
                string dstImgFilePath = Path.Combine(TempStoragePath, dstImgFileName);

                DortaZa.FileUtils.CopyFile(imgFilePath, dstImgFilePath, true, false, true);

                StrictProgressIndicator pi = new StrictProgressIndicator(this);
                pi.Show("Processing image...");

                // Compression runs on a worker thread while the progress indicator is shown, and
                // the decode after it reads the already compressed copy.
                await Task.Run(() => { Imaging.CompressImageEx(dstImgFilePath); });

                string dstTnImgFileName = timestamp + "-tn" + extName;
                string dstTnImgFilePath = Path.Combine(TempStoragePath, dstTnImgFileName);

                Bitmap tnBmp = await Imaging.DecodeBitmapAsync(dstImgFilePath);

                if (tnBmp != null)
                {
                    // Skipped when decoding fails, so no thumbnail file is written and the dialog
                    // shows no image.
                    Imaging.CompressBitmapToFileEx(tnBmp, dstTnImgFilePath, Bitmap.CompressFormat.Jpeg, 80);
                }

                pi.Cancel();

                // If the activity has not resumed by this point, it finishes without showing the
                // dialog or posting.
                if (IsOnResumeCompleted)
                {
                    View imagePostPromptView = LayoutInflater.From(this).Inflate(ImagePostPromptResId, null);

                    imagePostPromptView.FindViewById<ImageView>(ImgPromptResId).SetImageBitmap(tnBmp);
                    
                    string promptText = "아래 이미지 파일이 포스팅을 위해 선택되었습니다.";
                    // The token's text prefix is added to the prompt so the user sees the text
                    // that will be sent ahead of the image.
                    if (MyServerMsgToken != null && !string.IsNullOrEmpty(MyServerMsgToken.MsgPrefix))
                    {
                        promptText += "\r\n\r\n포스팅될 메시지 : " + MyServerMsgToken.MsgPrefix + "\r\n이 메시지 뒤에 선택된 이미지가 포스팅됩니다.";
                    }

                    SimpleAlert = new DortaZa.SimpleAlertDialog(this, -1, promptText);

                    SimpleAlert.SetPositiveButton("확인", (o, e) =>
                    {
                        SimpleAlert = null;
                        // Receives the timestamp name, so the server gets the copy's name rather
                        // than the name of the picked file.
                        ExecuteImagePost(dstImgFileName, dstImgFilePath, dstTnImgFilePath);

                        // tnBmp is null when the picked file could not be decoded.
                        tnBmp?.Dispose();
                    });

                    SimpleAlert.SetNegativeButton("취소", (o, e) =>
                    {
                        SimpleAlert = null;

                        // Cancelling removes both temp copies before finishing; the thumbnail file
                        // may not exist if decoding failed.
                        if (File.Exists(dstImgFilePath))
                        {
                            File.Delete(dstImgFilePath);
                        }

                        if (File.Exists(dstTnImgFilePath))
                        {
                            File.Delete(dstTnImgFilePath);
                        }

                        tnBmp?.Dispose();

                        Finish();
                    });

                    SimpleAlert.Display(false, imagePostPromptView);
                }
                else
                {
                    Finish();
                }
            }
            else
            {
                Finish();
            }
        }

        /// <summary>
        /// Runs three server calls in order, and each needs the previous one to succeed:
        /// CreateMsgResource uploads the image and yields postresname, InitPublicMsg yields a
        /// sessionkey, and SendPublicMsg posts a FILE message that refers to the uploaded resource.
        /// </summary>
        async void ExecuteImagePost(string imgFileName, string imgFilePath, string tnImgFilePath)
        {
            FileInfo imgFileInfo = new FileInfo(imgFilePath);

            // The limit is 5 * 1024 * 1024 = 5,242,880 bytes, checked on the compressed copy; a
            // larger file gets a toast, and the method returns before any upload.
            if (imgFileInfo.Length > 5 * 1024 * 1024)
            {
                Android.Widget.Toast.MakeText(this.Application, "현재 첨부파일 전송 시 5MB 이상의 첨부자료를 지원하지 않습니다.", Android.Widget.ToastLength.Long).Show();
                return;
            }

            DortaZa.Application app = (DortaZa.Application)Application;

            DortaZa.ApplicationState appState = app.MainAppState;

            DortaZa.ProgressIndicator pInd = new DortaZa.ProgressIndicator(this,
                1, false, false, true, null);
            pInd.Show("업로드 하고 있습니다.");

            CreateMsgResource apiCreateMsgResource = new CreateMsgResource(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);

            // The whole file is read into memory and Base64 encoded, so the payload is about four
            // thirds of the file size.
            apiCreateMsgResource.In.b64Data = System.Convert.ToBase64String(File.ReadAllBytes(imgFilePath));

            await apiCreateMsgResource.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

            if (apiCreateMsgResource.ResultCode != TuneConstants.HTTP_CODE_200)
            {
                pInd.Cancel();

                Android.Widget.Toast.MakeText(this, string.Format("오류가 발생하였습니다. ({0})", apiCreateMsgResource.ResultCode), Android.Widget.ToastLength.Long).Show();
                return;
            }

            // A 200 response without a resource name is treated as a failure, because the send
            // step needs that name as msgResId.
            if (string.IsNullOrEmpty(apiCreateMsgResource.Out.postresname))
            {
                pInd.Cancel();

                Android.Widget.Toast.MakeText(this, string.Format("오류가 발생하였습니다. ({0})", apiCreateMsgResource.ResultCode), Android.Widget.ToastLength.Long).Show();
                return;
            }

            pInd.ResetMessage("메시지 전송 준비중...");

            InitPublicMsg initPubMsg = new InitPublicMsg(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);

            await initPubMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

            if (initPubMsg.ResultCode != TuneConstants.HTTP_CODE_200)
            {
                pInd.Cancel();

                Android.Widget.Toast.MakeText(this, string.Format("오류가 발생하였습니다. ({0})", initPubMsg.ResultCode), Android.Widget.ToastLength.Long).Show();
                return;
            }

            pInd.ResetMessage("Sending message...");

            SendPublicMsg sendPubMsg = new SendPublicMsg(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);

            // The session header defaults to empty institution fields and group 0, and token
            // values replace them only when they are non-empty or non-zero; it is then serialized
            // to JSON and encrypted.
            MessageSession msgSession = new MessageSession();
            msgSession.AppPlatform = 1;
            msgSession.SessionKey = initPubMsg.Out.sessionkey;
            msgSession.MsgGrpId = 0;

            msgSession.InstKey = "";
            msgSession.InstCode = "";
            if (MyServerMsgToken != null && !string.IsNullOrEmpty(MyServerMsgToken.InstKey))
            {
                msgSession.InstKey = MyServerMsgToken.InstKey;
            }

            if (MyServerMsgToken != null && !string.IsNullOrEmpty(MyServerMsgToken.InstCode))
            {
                msgSession.InstCode = MyServerMsgToken.InstCode;
            }

            if (MyServerMsgToken != null)
            {
                if (MyServerMsgToken.MsgGrpId != 0)
                {
                    msgSession.MsgGrpId = MyServerMsgToken.MsgGrpId;
                }
            }

            string jsonMsgSession = JsonConvert.SerializeObject(msgSession);

            sendPubMsg.In.msgHeader = Utils.EncryptSessionString(jsonMsgSession);

            sendPubMsg.In.msgType = "FILE";
            sendPubMsg.In.msgResId = apiCreateMsgResource.Out.postresname;
            sendPubMsg.In.msgResName = imgFileName;
            // The name and size describe the compressed copy, not the file the user originally
            // picked.
            sendPubMsg.In.msgResSize = Utils.GetFileSizeInWord(imgFileInfo.Length);

            sendPubMsg.In.msgTextB64 = "";
            if (MyServerMsgToken != null && !string.IsNullOrEmpty(MyServerMsgToken.MsgPrefix))
            {
                // The prefix is encoded as UTF-8 and then Base64; without one the text field stays
                // empty.
                sendPubMsg.In.msgTextB64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(MyServerMsgToken.MsgPrefix));
            }

            await sendPubMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

            pInd.Cancel();

            // The temp copies are removed once the send call has returned, whether it succeeded or
            // failed.
            if (File.Exists(imgFilePath))
            {
                File.Delete(imgFilePath);
            }

            if (File.Exists(tnImgFilePath))
            {
                File.Delete(tnImgFilePath);
            }

            if (sendPubMsg.ResultCode != TuneConstants.HTTP_CODE_200)
            {
                Android.Widget.Toast.MakeText(this, string.Format("오류가 발생하였습니다. ({0})", sendPubMsg.ResultCode), Android.Widget.ToastLength.Long).Show();
            }
            else
            {
                Android.Widget.Toast.MakeText(this.Application, "메시지 전송에 성공하였습니다." +
                    "\r\n서버에서 처리 후, 잠시 후 표시됩니다.", Android.Widget.ToastLength.Short).Show();
            }

            // Both outcomes of the send step end the activity after the toast.
            Finish();
        }
    }
}
