namespace SubTotal;

/// <summary>
/// What a provider found out before syncing: the action to take and the local database's write
/// time, with the difference between this device's clock and network time. Each provider adds its
/// remote file.
/// </summary>
class SyncStatus
{
	DateTime dbLastWriteTime;

	public SyncAction SyncAction { get; set; } = SyncAction.None;

	/// <summary>
	/// Last write time of the local database file, in UTC on this device's clock.
	/// </summary>
	public DateTime DbLastWriteTime
	{
		get => dbLastWriteTime;
		set => dbLastWriteTime = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
	}

	/// <summary>
	/// This device's clock minus network time (SyncManager.GetTimeDifference); zero when network
	/// time was not available.
	/// </summary>
	public TimeSpan TimeDiff { get; set; }

	/// <summary>
	/// <see cref="DbLastWriteTime"/> in network time: the modification time the providers store
	/// with the remote file, so that devices with different clocks compare the same time.
	/// </summary>
	public DateTime AdjustedDbLastWriteTime => DbLastWriteTime - TimeDiff;
}
