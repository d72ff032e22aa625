/*
 * Adds to SyncStatus the remote WebDAV resource and its modified time, either possibly null.
 */
using MeltaRo;

namespace SubTotal;

sealed class WebDavSyncStatus : SyncStatus
{
	public WebDavResource RemoteFile { get; set; }
	public DateTimeOffset? RemoteModified { get; set; }
}
