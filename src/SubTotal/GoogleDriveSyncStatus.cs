using System;

namespace SubTotal
{
    /// <summary>
    ///    Data holder for Google Drive sync status
    /// </summary>
    internal sealed class GoogleDriveSyncStatus : SyncStatus
    {
        public string FolderId { get; set; }

        public GFile RemoteFile { get; set; }
        public GFile RemoteBackupFile { get; set; }
        /// <summary>
        /// Null means no remote modification time is known yet.
        /// </summary>
        public DateTimeOffset? RemoteModified { get; set; }
    }
}
