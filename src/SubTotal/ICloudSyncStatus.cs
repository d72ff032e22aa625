/*
 * Sync status extended with the iCloud record's download link and remote modification time.
 */
using System;
using System.Text.Json.Nodes;
using SubTotal;

namespace SubTotal
{
	internal sealed class ICloudSyncStatus : SyncStatus
	{
		public string DownloadUrl { get; set; }
		public DateTimeOffset? MyModifiedDate { get; set; }
	}
}
