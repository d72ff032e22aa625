using System;

namespace SubTotal
{
    // Deserialized response from Dropbox after requesting an OAuth2 token using
    // Authorization Code Flow
    sealed class DropboxOAuthResponse
    {
        /// <summary>
        /// Property names are left in snake case so they line up with the JSON field names without
        /// any naming policy or attributes. Renaming them would stop those fields from mapping.
        /// </summary>
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public long expires_in { get; set; }  // Seconds from now
        public DateTime expires_at { get; set; }  // UTC
        public string error { get; set; }  // Set if there is an error
        public string error_description { get; set; }  // Set if there is an error
    }

    // Deserialized response from Dropbox on a successful file upload
    sealed class DropboxMetadata
    {
        public DateTime client_modified { get; set; }  // Last modified date according to client upload request
    }

    // Deserialized response from Dropbox when an error occurs
    sealed class DropboxException : Exception
    {
        public string error_summary { get; set; }
        /// <summary>
        /// This stays null when the reply carries no error object.
        /// </summary>
        public DropboxError error { get; set; }

        /// <summary>
        /// Message returns error_summary, so it is null when the reply has no summary.
        /// </summary>
        public override string Message
        {
            get { return error_summary; }
        }
    }

    // Deserialized response from Dropbox when an error occurs
    sealed class DropboxError
    {
        /// <summary>
        /// This stays 0 when the field is absent, so 0 means no wait was given.
        /// </summary>
        public int retry_after { get; set; }  // Optional: Number of seconds to wait if rate limit exceeded
    }

    // Deserialized response from Dropbox requesting current account information
    sealed class DropboxAccount
    {
        public string email { get; set; }
    }

    // Serialized request to Dropbox to upload a file
    sealed class DropboxArgs
    {
        public string path { get; set; }  // File path on Dropbox
        public string mode { get; set; }  // "add", "overwrite", or "update" action to perform
        public string client_modified { get; set; }  // Client timestamp of file modification
    }
}
