/*
 * Runs an activity that lets the user pick a file and send it to a server as a message. OnCreate
 * may load a message token from the intent, and the flow starts only when Init is called: Init
 * reads the temp storage path and checks the storage read permission. The permission result then
 * either opens the file picker through InitFileMessage or closes the activity. The picked file is
 * copied into temp storage, and after the user confirms, SendFile uploads it, opens a message
 * session and sends a message that refers to the upload. Finally SendFile deletes the copy and
 * finishes.
 */
using System;
using ALmgn1RMbc5Ifmal5f;

namespace AppLib
{
	public class FileMessageBase : DortaZa.Activity
	{
		/// <summary>
		/// Kept in a field so that OnStop can dismiss the dialog if it is still showing.
		/// </summary>
		DortaZa.SimpleAlertDialog m_confirmDialog = null;

		/// <summary>
		/// Stays null when the intent carries no token or the token lacks InstCode or InstKey;
		/// every later read checks for null.
		/// </summary>
		ServerMsgToken m_msgToken = null;

		/// <summary>
		/// Set by Init from the application state; InitFileMessage writes the picked file's copy
		/// here.
		/// </summary>
		string m_tempStoragePath = "";
		public string TempStoragePath
		{
			get { return m_tempStoragePath; }
			set { m_tempStoragePath = value; }
		}

		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			string msgToken = this.Intent.GetStringExtra(StrLib.SESSION_TOKEN);

			// Without a token the activity carries on, with m_msgToken left null.
			if (!string.IsNullOrEmpty(msgToken))
			{
				bool isValidToken = true;

				try
				{
					ServerMsgToken token = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerMsgToken>(Utils.DecryptSessionString(msgToken));

					// A token that decodes but has an empty InstCode or InstKey is dropped quietly
					// and does not close the activity.
					if (!string.IsNullOrEmpty(token.InstCode) && !string.IsNullOrEmpty(token.InstKey))
					{
						m_msgToken = token;
					}
				}
				catch (Exception)
				{
					// Any exception from decrypting or from JSON parsing marks the token as bad.
					isValidToken = false;
				}

				if (!isValidToken)
				{
					ShowToast(ResourceStringDecryptor.ReadDecryptedString(2690), Android.Widget.ToastLength.Short, Android.Views.GravityFlags.Bottom);
					Finish();
				}
			}
		}

		protected override void OnStop()
		{
			base.OnStop();

			if (m_confirmDialog != null)
			{
				m_confirmDialog.Dismiss();
			}
		}

		public void Init()
		{
			var appState = (DortaZa.Application)Application;

			m_tempStoragePath = appState.MainAppState.TempStoragePath;

			CheckReadExternalDataPermission();
		}

		public void CheckReadExternalDataPermission()
		{
			// Below API 23 (M) there are no runtime permissions, so status 0 goes straight on.
			if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.M)
			{
				OnReadExternalDataPermission(0);
				return;
			}

			if (CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted)
			{
				// Request code 1 is the only code that OnRequestPermissionsResult acts on.
				RequestPermissions(new string[] { Android.Manifest.Permission.ReadExternalStorage }, 1);
				return;
			}

			OnReadExternalDataPermission(1);
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
		{
			if (requestCode != 1)
			{
				return;
			}

			// Only one permission was requested, so only the first result is checked.
			if (grantResults != null && grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
			{
				Android.Widget.Toast.MakeText(Application, "ok", Android.Widget.ToastLength.Short).Show();

				OnReadExternalDataPermission(2);

				return;
			}

			Android.Widget.Toast.MakeText(Application, "no", Android.Widget.ToastLength.Short).Show();

			OnReadExternalDataPermission(3);
		}

		/// <summary>
		/// Status 0 means pre-M, 1 means already granted, 2 means just granted and 3 means denied.
		/// Status 3, and any value not listed, closes the activity.
		/// </summary>
		public void OnReadExternalDataPermission(int status)
		{
			switch(status)
			{
				case 0:
				case 1:
				case 2:
				{
					InitFileMessage();
					break;
				}

				default:
				{
					Finish();
					break;
				}
			}
		}

		async public void InitFileMessage()
		{
			try
			{
				Plugin.FilePicker.Abstractions.FileData fileData = await Plugin.FilePicker.CrossFilePicker.Current.PickFile();

				// A null result, as when the picker is closed without a choice, ends the activity.
				if (fileData == null)
				{
					Finish();
					return;
				}

				string fileName = System.IO.Path.GetFileName(fileData.FileName);
				string dstFilePath = System.IO.Path.Combine(TempStoragePath, fileName);

				// The picked file is copied into temp storage under its own name, without any folder
				// part, so a file with the same name there is overwritten.
				System.IO.File.WriteAllBytes(dstFilePath, fileData.DataArray);

				string msg = "";

				// If the token has a prefix, it goes at the front of the confirmation text.
				if (m_msgToken != null && !string.IsNullOrEmpty(m_msgToken.MsgPrefix))
				{
					msg += m_msgToken.MsgPrefix;
				}

				m_confirmDialog = new DortaZa.SimpleAlertDialog(this, -1, string.Concat(msg, ResourceStringDecryptor.ReadDecryptedString(8196), fileName, ResourceStringDecryptor.ReadDecryptedString(8226)));
				// m_confirmDialog is cleared in both buttons so that OnStop does not dismiss a dialog that
				// has already closed.
				m_confirmDialog.SetPositiveButton("Ok", (s, a) =>
				{
					SendFile(this, fileName, dstFilePath);
					m_confirmDialog = null;
				});
				m_confirmDialog.SetNegativeButton("Cancel", (s, a) =>
				{
					m_confirmDialog = null;
					Finish();
				});

				m_confirmDialog.Display(true, null);
			}
			catch (Exception)
			{
				// Errors from picking, copying or building the dialog only show a toast here.
				Android.Widget.Toast.MakeText(Application, ResourceStringDecryptor.ReadDecryptedString(8234), Android.Widget.ToastLength.Short).Show();
			}
		}

		async void SendFile(DortaZa.Activity thisActivity, string fileName, string filePath)
		{
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);

			// 10485760 is 10 × 1024 × 1024 bytes. An 11,000,000-byte file is rejected, and its
			// temp copy is deleted.
			if (fileInfo.Length > 10485760L)
			{
				Android.Widget.Toast.MakeText(Application, ResourceStringDecryptor.ReadDecryptedString(8282), Android.Widget.ToastLength.Long).Show();
				System.IO.File.Delete(filePath);
				return;
			}

			DortaZa.ApplicationState appState = ((DortaZa.Application)Application).MainAppState;

			DortaZa.ProgressIndicator progress = new DortaZa.ProgressIndicator(this, 1, false, false, true, null);
			progress.Show(ResourceStringDecryptor.ReadDecryptedString(8360));

			CreateMsgResource createResource = new CreateMsgResource(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);
			// The whole file is held in memory as Base64, which is about 4/3 of its size. A 10 MiB
			// file gives a string of roughly 13.3 MiB.
			createResource.In.b64Data = Convert.ToBase64String(System.IO.File.ReadAllBytes(filePath));

			// The three requests run in order, and each one needs what the one before it produced.
			await createResource.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

			if (createResource.ResultCode != TuneConstants.HTTP_CODE_200)
			{
				progress.Cancel();
				Android.Widget.Toast.MakeText(this, string.Format(ResourceStringDecryptor.ReadDecryptedString(8398), createResource.ResultCode), Android.Widget.ToastLength.Long).Show();
				return;
			}

			// A 200 reply with no postresname still counts as a failure. The toast then shows code
			// 200.
			if (string.IsNullOrEmpty(createResource.Out.postresname))
			{
				progress.Cancel();
				Android.Widget.Toast.MakeText(this, string.Format(ResourceStringDecryptor.ReadDecryptedString(8398), createResource.ResultCode), Android.Widget.ToastLength.Long).Show();
				return;
			}

			progress.ResetMessage(ResourceStringDecryptor.ReadDecryptedString(8462));

			InitPublicMsg initMsg = new InitPublicMsg(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);

			await initMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

			if (initMsg.ResultCode != TuneConstants.HTTP_CODE_200)
			{
				progress.Cancel();
				Android.Widget.Toast.MakeText(this, string.Format(ResourceStringDecryptor.ReadDecryptedString(8398), initMsg.ResultCode), Android.Widget.ToastLength.Long).Show();
				return;
			}

			progress.ResetMessage(ResourceStringDecryptor.ReadDecryptedString(8512));

			SendPublicMsg sendMsg = new SendPublicMsg(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);

			// AppPlatform 1, group 0 and empty InstKey and InstCode are the defaults. Token values
			// replace them only when they are non-empty or non-zero.
			MessageSession session = new MessageSession()
			{
				AppPlatform = 1,
				SessionKey = initMsg.Out.sessionkey,
				MsgGrpId = 0,
				InstKey = "",
				InstCode = ""
			};

			if (m_msgToken != null && !string.IsNullOrEmpty(m_msgToken.InstKey))
			{
				session.InstKey = m_msgToken.InstKey;
			}

			if (m_msgToken != null && !string.IsNullOrEmpty(m_msgToken.InstCode))
			{
				session.InstCode = m_msgToken.InstCode;
			}

			if (m_msgToken != null && m_msgToken.MsgGrpId != 0)
			{
				session.MsgGrpId = m_msgToken.MsgGrpId;
			}

			// The session is serialized to JSON and then encrypted with EncryptSessionString to
			// form the message header.
			string sessionJson = Newtonsoft.Json.JsonConvert.SerializeObject(session);

			sendMsg.In.msgHeader = Utils.EncryptSessionString(sessionJson);
			sendMsg.In.msgType = ResourceStringDecryptor.ReadDecryptedString(6306);
			sendMsg.In.msgResId = createResource.Out.postresname;
			sendMsg.In.msgResName = fileName;
			sendMsg.In.msgResSize = Utils.GetFileSizeInWord(fileInfo.Length);
			// The message text is the token prefix, as UTF-8 bytes in Base64, or an empty string
			// when there is no prefix.
			sendMsg.In.msgTextB64 = m_msgToken != null && !string.IsNullOrEmpty(m_msgToken.MsgPrefix)
				? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(m_msgToken.MsgPrefix))
				: "";

			await sendMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

			// The progress indicator is closed and the temp copy is deleted before the result is
			// checked, whatever the send returned.
			progress.Cancel();

			if (System.IO.File.Exists(filePath))
			{
				System.IO.File.Delete(filePath);
			}

			if (sendMsg.ResultCode != TuneConstants.HTTP_CODE_200)
			{
				Android.Widget.Toast.MakeText(this, string.Format(ResourceStringDecryptor.ReadDecryptedString(8398), sendMsg.ResultCode), Android.Widget.ToastLength.Long).Show();
			}
			else
			{
				Android.Widget.Toast.MakeText(Application, ResourceStringDecryptor.ReadDecryptedString(8558), Android.Widget.ToastLength.Short).Show();
			}

			// The activity finishes after both a successful and a failed send.
			Finish();
		}
	}
}
