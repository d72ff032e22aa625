#nullable enable
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MeltaRo;

/// <summary>
/// Parsing utilities for WebDAV MultiStatus XML responses.
/// </summary>
internal static class MultiStatusParser
{
	/// <summary>
	/// A regex to parse HTTP status codes (like "HTTP/1.1 200 OK").
	/// </summary>
	private static readonly Regex StatusCodeRegex = new Regex(@"^\w+/[0-9.]*\s(?<value>[0-9]{3})(?:\s|$)", RegexOptions.CultureInvariant | RegexOptions.Compiled);
}

/// <summary>
/// Represents an exception thrown by <see cref="WebDavClient"/>, containing an HTTP status code.
/// </summary>
public sealed class WebDavException : Exception
{
	/// <summary>
	/// The URI, method and status are kept only to build Message and StatusCode.
	/// </summary>
	private string uri;
	private HttpMethod method;
	/// <summary>
	/// Message prints this as a number, so NotFound appears as "404".
	/// </summary>
	private readonly HttpStatusCode statusCode;

	internal WebDavException(string uri, HttpMethod method, HttpStatusCode statusCode)
	{
		this.uri = uri;
		this.method = method;
		this.statusCode = statusCode;
	}

	/// <summary>
	/// Gets the HTTP status code returned by the request.
	/// </summary>
	public HttpStatusCode StatusCode => statusCode;

	/// <inheritdoc />
	public override string Message => $"WebDAV \"{uri}\" {method} call failed with status code {(int)statusCode}.";
}

/// <summary>
/// An instance of <see cref="HttpClient"/> and a base URI that can be used to execute requests.
/// </summary>
public sealed class WebDavClient : IDisposable
{
	private HttpClient? httpClient;
}

/// <summary>
/// Represents a (possibly empty) collection of WebDAV resources (files and folders on the server).
/// </summary>
public sealed class WebDavResource
{
	/// <summary>
	/// Gets or sets the URL that identifies this resource on the server.
	/// </summary>
	public string? Href { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the resource is a collection (folder).
	/// </summary>
	public bool IsCollection { get; set; }

	/// <summary>
	/// Gets or sets a collection of properties this resource has.
	/// </summary>
	public List<WebDavProperty>? Properties { get; set; }
}

/// <summary>
/// Represents a WebDAV property and its value as returned by the server.
/// </summary>
public sealed class WebDavProperty
{
	/// <summary>
	/// The name and value are fixed at construction and read-only afterwards.
	/// </summary>
	private readonly XName name;
	private readonly string? value;

	internal WebDavProperty(in XName name, string? value)
	{
		this.name = name;
		this.value = value;
	}

	/// <summary>
	/// Gets the property name.
	/// </summary>
	public XName Name => name;

	/// <summary>
	/// Gets the value associated with the property.
	/// </summary>
	public string? Value => value;
}

/// <summary>
/// Represents a WebDAV property name along with a HTTP status code indicating the result of the operation for this property.
/// </summary>
public sealed class WebDavPropertyStatus
{
	/// <summary>
	/// This holds a raw int rather than HttpStatusCode. IsSuccessful treats 200 through 299 as
	/// success, so 207 counts but 300 does not.
	/// </summary>
	private readonly XName name;
	private readonly int statusCode;

	internal WebDavPropertyStatus(in XName name, int statusCode)
	{
		this.name = name;
		this.statusCode = statusCode;
	}

	/// <summary>
	/// Gets the property name.
	/// </summary>
	public XName Name => name;

	/// <summary>
	/// Gets the HTTP status code indicating the result for this specific property.
	/// </summary>
	public int StatusCode => statusCode;

	/// <summary>
	/// Gets a value indicating whether the operation was successful for this property.
	/// </summary>
	public bool IsSuccessful => statusCode >= 200 && statusCode < 300;
}
