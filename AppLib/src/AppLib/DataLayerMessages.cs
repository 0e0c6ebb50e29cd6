using ALmgn1RMbc5Ifmal5f;

namespace AppLib
{
    /// <summary>
    /// SQL, intent actions, extra keys, preference names and commands of the message services.
    /// </summary>
    public static class DataLayerMessages
    {
        // InstAppMsgService commands, read from the "serviceCommand" extra.
        public const string ProcessCommandAppPostClear = "AppPostClear";
        public const string ProcessCommandAppClearAll = "AppClearAll";
        public const string ProcessCommandAppCleanupTmpDir = "AppCleanupTmpDir";
        public const string ExtraKeyClearPostId = "ClearPostId";

        // FileSyncService requests, under the names InstMsgSyncService starts it with.
        public static readonly string ExtraKeyProcessType = ResourceStringDecryptor.ReadDecryptedString(3956);
        public static readonly string ExtraKeyPostId = ResourceStringDecryptor.ReadDecryptedString(4094);
        public static readonly string ProcessTypeAdd = ResourceStringDecryptor.ReadDecryptedString(4110);
        public const string ProcessTypeCancel = "Cancel";

        public const string IntentInstMsgsRefreshAction = "AppLib.InstMsgsRefresh";
        public const string IntentInstMsgAttachmentDeletedAction = "AppLib.InstMsgAttachmentDeleted";

        // A post id holding this marks a forum thread, not a message.
        public const string MsgSqlResThread = "Thread";

        public const string PrefFileIntitute = "Institute";
        public const string PrefKeyResetMessageIdFromServer = "ResetMessageIdFromServer";
        public const string DefaultResetMessageId = "0";

        // Attachments lie under StorageUrl + MessageStorageId + this folder + the post's ResId.
        public const string UploadDirMessageAttachments = "/Attachments/";
        // Compared with Post.FileExtension lower-cased (no dot).
        public const string DefaultAudioFileExtension = "m4a";

        public const string SqlSelectInstMsgsClearAllSql = "SELECT * FROM Post";
        public const string SqlUpdateUnreadInstMsgsClearSql = "UPDATE Post SET IsRead = 1 WHERE IsRead = 0";
        public const string SqlDeleteMessagesAndResponseSql = "DELETE FROM Post";
        public const string SqlDeleteUnprocMessagesSql = "DELETE FROM SyncUpdate";

        // The caller puts the escaped post key between one of these heads and SqlTillPostEndSql,
        // which closes the quoted key and the sub-query.
        public const string SqlSelectInstMsgsTillPostSql = "SELECT * FROM Post WHERE PostedAt <= (SELECT PostedAt FROM Post WHERE Key = '";
        public const string SqlUpdateUnreadInstMsgsTillPostSql = "UPDATE Post SET IsRead = 1 WHERE IsRead = 0 AND PostedAt <= (SELECT PostedAt FROM Post WHERE Key = '";
        public const string SqlTillPostEndSql = "')";

        public const string DeletePostQueueSql = "DELETE FROM DownloadQueue WHERE Key = ?";
    }
}
