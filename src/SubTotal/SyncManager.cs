using MeltaRo;

namespace SubTotal;

/// <summary>
/// Runs the sync of the database with the storage that Settings.SyncMode names.
/// </summary>
static class SyncManager
{
    public static async Task Sync(bool isAutomatic = false, bool isExiting = false, bool forced = false)
    {
        if (Settings.SyncMode == SyncMode.Disabled) return;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Whether the current sync mode has stored credentials that can be forgotten.
    /// </summary>
    public static bool CanClearCachedAuthToken() => Settings.SyncMode != SyncMode.Disabled;

    public static void ClearCachedAuthToken()
    {
        Settings.CloudUser = null;
    }
}
