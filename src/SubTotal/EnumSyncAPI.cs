/*
 * Declares enums naming cloud sync services and whether a sync downloads, uploads or neither.
 */
namespace SubTotal
{
    internal enum SyncMode
    {
        /// <summary>
        /// Zero value, so an unset SyncMode is Disabled.
        /// </summary>
        Disabled,
        OneDrive,
        GoogleDrive,
        Dropbox,
        WebDAV,
        iCloud,
    }
    internal enum SyncAction
    {
        Download,
        Upload,
        None,
    }
}
