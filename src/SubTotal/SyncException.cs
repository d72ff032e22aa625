using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace SubTotal;

/// <summary>
/// Interface for a class that represents errors with a message and potentially more detailed data
/// </summary>
internal interface ICloudSyncError
{
	/// <summary>
	/// SyncException&lt;T&gt;.Message forwards to this, so an implementation should supply text fit
	/// to show the user.
	/// </summary>
	string Message { get; }
}

/// <summary>
/// Initializes a new instance of the <see cref="SyncException{T}"/> class.  
/// </summary>
/// <typeparam name="T">Reference to a cloud service specific implementation of <see cref="ICloudSyncError"/></typeparam>
internal sealed class SyncException<T> : Exception where T : ICloudSyncError
{
	/// <summary>
	/// Gets or sets a cloud service specific error object containing more detailed error information
	/// </summary>
	public T? Error { get; set; }

	/// <summary>
	/// Constructs and initializes a <see cref="SyncException{T}"/> from a <see cref="HttpResponseMessage"/> that contains an error response.
	/// The error response can contain a <see cref="ICloudSyncError"/> or in particular cases a raw error message.
	/// </summary>
	/// <param name="response">The <see cref="HttpResponseMessage"/> from the service containing error information</param>
	/// <param name="typeInfo">Type information for the service specific <see cref="ICloudSyncError"/> implementation that contains detailed error information</param>
	/// <param name="cancelToken">A cancellation token</param>
	/// <returns>An object containing a message and in some cases detailed error information</returns>
	public static async Task<SyncException<T>> FromResponse(HttpResponseMessage response, JsonTypeInfo<T> typeInfo, CancellationToken cancelToken)
	{
		// The body is read as a string first so that it can still be shown raw when it is not
		// valid JSON.
		string errorMessage = await response.Content.ReadAsStringAsync(cancelToken).ConfigureAwait(false);

		try
		{
			// The SyncException is thrown, not returned. It is not a JsonException, so it passes
			// the catch below and reaches the caller. Only a body that fails to parse as JSON is
			// turned into a plain Exception.
			throw new SyncException<T>() { Error = JsonSerializer.Deserialize(errorMessage, typeInfo) };
		}
		catch (JsonException)
		{
			// For a non-JSON body the message combines status and raw text, for example "NotFound:
			// <body text>".
			throw new Exception($"{response.StatusCode}: {errorMessage}");
		}
	}

	/// <summary>
	/// Like FromResponse, this always throws. The declared return type is never produced.
	/// </summary>
	public static SyncException<T> FromError(T error)
	{
		throw new SyncException<T>() { Error = error };
	}

	/// <summary>
	/// Gets the cloud specific error message, which is useful for presentation to the user; an
	/// error body that parsed to nothing falls back to the generic exception message.
	/// </summary>
	public override string Message => Error?.Message ?? base.Message;
}

/// <summary>
/// Thrown by WebDAVHelper when the WebDAV server answers a request with a status other than 2xx.
/// <see cref="Exception.HResult"/> holds that HTTP status code (e.g. 401), which the error dialog
/// names.
/// </summary>
internal sealed class SyncWebDavException : Exception
{
	public SyncWebDavException(string message, int statusCode) : base(message)
	{
		HResult = statusCode;
	}

	/// <summary>
	/// The HTTP status code the server answered with.
	/// </summary>
	public int StatusCode => HResult;
}

/// <summary>
/// The user declined or closed a sign-in; the providers turn sync off instead of reporting an
/// error.
/// </summary>
internal sealed class SyncUserCancelException : Exception
{
	public SyncUserCancelException() : base("The sign-in was cancelled.") { }
}
