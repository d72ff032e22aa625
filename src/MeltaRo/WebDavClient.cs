#nullable enable
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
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

	internal static readonly XNamespace Dav = "DAV:";

	/// <summary>
	/// Reads the resources of a PROPFIND multistatus. Only properties reported in a successful
	/// propstat are kept, so a property the server does not have (reported with 404) is absent
	/// rather than present with an empty value.
	/// </summary>
	public static List<WebDavResource> ParseResources(XDocument document)
	{
		var resources = new List<WebDavResource>();
		foreach (var response in Responses(document))
		{
			// A status on the response itself replaces the propstats; anything but success means
			// there is no such resource.
			var responseStatus = response.Element(Dav + "status");
			if (responseStatus is not null && !IsSuccessful(GetStatusCode(responseStatus.Value)))
				continue;

			var resource = new WebDavResource
			{
				Href = response.Element(Dav + "href")?.Value.Trim(),
				Properties = new List<WebDavProperty>(),
			};
			foreach (var propstat in response.Elements(Dav + "propstat"))
			{
				if (!IsSuccessful(GetStatusCode(propstat.Element(Dav + "status")?.Value)))
					continue;

				foreach (var prop in propstat.Elements(Dav + "prop").Elements())
				{
					resource.Properties.Add(new WebDavProperty(prop.Name, prop.Value));
					if (prop.Name == Dav + "resourcetype")
						resource.IsCollection = prop.Element(Dav + "collection") is not null;
					else if (prop.Name == Dav + "getlastmodified" && DateTime.TryParse(prop.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lastModified))
						resource.LastModifiedDate = lastModified;
				}
			}
			resources.Add(resource);
		}
		return resources;
	}

	/// <summary>
	/// Reads the result of a PROPPATCH multistatus: every property named in a propstat, with that
	/// propstat's status.
	/// </summary>
	public static List<WebDavPropertyStatus> ParsePropertyStatuses(XDocument document)
	{
		var statuses = new List<WebDavPropertyStatus>();
		foreach (var propstat in Responses(document).Elements(Dav + "propstat"))
		{
			int statusCode = GetStatusCode(propstat.Element(Dav + "status")?.Value);
			foreach (var prop in propstat.Elements(Dav + "prop").Elements())
				statuses.Add(new WebDavPropertyStatus(prop.Name, statusCode));
		}
		return statuses;
	}

	private static IEnumerable<XElement> Responses(XDocument document) =>
		document.Root?.Elements(Dav + "response") ?? Enumerable.Empty<XElement>();

	/// <summary>
	/// Returns the code of a status line, or 0 when there is none or it does not parse.
	/// </summary>
	private static int GetStatusCode(string? statusLine)
	{
		if (statusLine is null)
			return 0;
		var match = StatusCodeRegex.Match(statusLine.Trim());
		return match.Success ? int.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture) : 0;
	}

	private static bool IsSuccessful(int statusCode) => statusCode >= 200 && statusCode < 300;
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

	private static readonly HttpMethod PropfindMethod = new HttpMethod("PROPFIND");
	private static readonly HttpMethod ProppatchMethod = new HttpMethod("PROPPATCH");
	private static readonly HttpMethod MkcolMethod = new HttpMethod("MKCOL");

	/// <summary>
	/// Takes ownership of <paramref name="httpClient"/>; relative request URIs resolve against its
	/// <see cref="HttpClient.BaseAddress"/>.
	/// </summary>
	public WebDavClient(HttpClient httpClient)
	{
		this.httpClient = httpClient;
	}

	/// <summary>
	/// Retrieves properties of the resource at <paramref name="requestUri"/> and of its immediate
	/// members (Depth: 1).
	/// </summary>
	public async Task<PropfindResponse> Propfind(string requestUri, PropfindParameters parameters)
	{
		var body = new XElement(MultiStatusParser.Dav + "propfind", new XAttribute(XNamespace.Xmlns + "D", MultiStatusParser.Dav.NamespaceName));
		if (parameters.RequestType == PropfindRequestType.NamedProperties)
			body.Add(new XElement(MultiStatusParser.Dav + "prop", parameters.CustomProperties.Select(name => new XElement(name))));
		else
			body.Add(new XElement(MultiStatusParser.Dav + "allprop"));

		using var request = new HttpRequestMessage(PropfindMethod, requestUri) { Content = XmlContent(body) };
		request.Headers.Add("Depth", "1");
		using var response = await Client.SendAsync(request, parameters.CancellationToken).ConfigureAwait(false);

		var resources = response.StatusCode == HttpStatusCode.MultiStatus
			? MultiStatusParser.ParseResources(await ReadXml(response, parameters.CancellationToken).ConfigureAwait(false))
			: new List<WebDavResource>();
		return new PropfindResponse((int)response.StatusCode, response.ReasonPhrase, resources);
	}

	/// <summary>
	/// Sets properties (dead properties such as a custom one) of the resource at <paramref name="requestUri"/>.
	/// </summary>
	public async Task<ProppatchResponse> Proppatch(string requestUri, ProppatchParameters parameters)
	{
		var body = new XElement(MultiStatusParser.Dav + "propertyupdate", new XAttribute(XNamespace.Xmlns + "D", MultiStatusParser.Dav.NamespaceName),
			new XElement(MultiStatusParser.Dav + "set",
				new XElement(MultiStatusParser.Dav + "prop", parameters.PropertiesToSet.Select(x => new XElement(x.Key, x.Value)))));

		using var request = new HttpRequestMessage(ProppatchMethod, requestUri) { Content = XmlContent(body) };
		using var response = await Client.SendAsync(request, parameters.CancellationToken).ConfigureAwait(false);

		var statuses = response.StatusCode == HttpStatusCode.MultiStatus
			? MultiStatusParser.ParsePropertyStatuses(await ReadXml(response, parameters.CancellationToken).ConfigureAwait(false))
			: new List<WebDavPropertyStatus>();
		return new ProppatchResponse((int)response.StatusCode, response.ReasonPhrase, statuses);
	}

	/// <summary>
	/// Creates the collection (folder) <paramref name="requestUri"/>. A server answers 405 when it exists already.
	/// </summary>
	public async Task<WebDavResponse> Mkcol(string requestUri, MkColParameters parameters)
	{
		using var request = new HttpRequestMessage(MkcolMethod, requestUri);
		using var response = await Client.SendAsync(request, parameters.CancellationToken).ConfigureAwait(false);
		return new WebDavResponse((int)response.StatusCode, response.ReasonPhrase);
	}

	/// <summary>
	/// Uploads <paramref name="stream"/> from its current position to <paramref name="requestUri"/>,
	/// creating or replacing the file.
	/// </summary>
	public async Task<WebDavResponse> PutFile(string requestUri, Stream stream, PutFileParameters parameters)
	{
		var content = new StreamContent(stream);
		content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
		using var request = new HttpRequestMessage(HttpMethod.Put, requestUri) { Content = content };
		using var response = await Client.SendAsync(request, parameters.CancellationToken).ConfigureAwait(false);
		return new WebDavResponse((int)response.StatusCode, response.ReasonPhrase);
	}

	/// <summary>
	/// Downloads the file at <paramref name="requestUri"/>. The body is not buffered: the caller
	/// reads <see cref="WebDavStreamResponse.Stream"/> and disposes the response.
	/// </summary>
	public async Task<WebDavStreamResponse> GetRawFile(string requestUri, GetFileParameters parameters)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
		var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, parameters.CancellationToken).ConfigureAwait(false);
		try
		{
			var stream = await response.Content.ReadAsStreamAsync(parameters.CancellationToken).ConfigureAwait(false);
			return new WebDavStreamResponse(response, stream);
		}
		catch
		{
			response.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Disposes the <see cref="HttpClient"/> and with it the handler it owns.
	/// </summary>
	public void Dispose()
	{
		httpClient?.Dispose();
		httpClient = null;
	}

	private HttpClient Client => httpClient ?? throw new ObjectDisposedException(nameof(WebDavClient));

	private static StringContent XmlContent(XElement root) =>
		new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml");

	private static async Task<XDocument> ReadXml(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		return await XDocument.LoadAsync(stream, LoadOptions.None, cancellationToken).ConfigureAwait(false);
	}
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
	/// Gets or sets the last modified date (UTC) the server reported as getlastmodified, if it did.
	/// </summary>
	public DateTime? LastModifiedDate { get; set; }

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

	internal WebDavProperty(XName name, string? value)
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

	internal WebDavPropertyStatus(XName name, int statusCode)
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

/// <summary>
/// Selects what a PROPFIND asks for.
/// </summary>
public enum PropfindRequestType
{
	/// <summary>
	/// All properties the server defines (allprop).
	/// </summary>
	AllProperties,

	/// <summary>
	/// Only the properties listed in <see cref="PropfindParameters.CustomProperties"/> (prop).
	/// </summary>
	NamedProperties,
}

/// <summary>
/// Parameters of <see cref="WebDavClient.Propfind"/>.
/// </summary>
public sealed class PropfindParameters
{
	public PropfindRequestType RequestType { get; set; }

	/// <summary>
	/// The properties to ask for when <see cref="RequestType"/> is <see cref="PropfindRequestType.NamedProperties"/>,
	/// DAV: ones and custom ones alike.
	/// </summary>
	public IReadOnlyCollection<XName> CustomProperties { get; set; } = Array.Empty<XName>();

	public CancellationToken CancellationToken { get; set; }
}

/// <summary>
/// Parameters of <see cref="WebDavClient.Proppatch"/>.
/// </summary>
public sealed class ProppatchParameters
{
	/// <summary>
	/// The properties to set, with their values.
	/// </summary>
	public IDictionary<XName, string> PropertiesToSet { get; set; } = new Dictionary<XName, string>();

	public CancellationToken CancellationToken { get; set; }
}

/// <summary>
/// Parameters of <see cref="WebDavClient.Mkcol"/>.
/// </summary>
public sealed class MkColParameters
{
	public CancellationToken CancellationToken { get; set; }
}

/// <summary>
/// Parameters of <see cref="WebDavClient.PutFile"/>.
/// </summary>
public sealed class PutFileParameters
{
	public CancellationToken CancellationToken { get; set; }
}

/// <summary>
/// Parameters of <see cref="WebDavClient.GetRawFile"/>.
/// </summary>
public sealed class GetFileParameters
{
	public CancellationToken CancellationToken { get; set; }
}

/// <summary>
/// Represents the HTTP status of a WebDAV request.
/// </summary>
public class WebDavResponse
{
	private readonly int statusCode;
	private readonly string? description;

	internal WebDavResponse(int statusCode, string? description)
	{
		this.statusCode = statusCode;
		this.description = description;
	}

	/// <summary>
	/// Gets the HTTP status code of the response (207 for a multistatus).
	/// </summary>
	public int StatusCode => statusCode;

	/// <summary>
	/// Gets a value indicating whether the status code is 200 through 299.
	/// </summary>
	public bool IsSuccessful => statusCode >= 200 && statusCode < 300;

	/// <inheritdoc />
	public override string ToString() => $"WebDAV response - StatusCode: {statusCode}, Description: {description}";
}

/// <summary>
/// Represents the response of a PROPFIND: the resources found, empty unless the server answered 207.
/// </summary>
public sealed class PropfindResponse : WebDavResponse
{
	private readonly IReadOnlyCollection<WebDavResource> resources;

	internal PropfindResponse(int statusCode, string? description, IReadOnlyCollection<WebDavResource> resources) : base(statusCode, description)
	{
		this.resources = resources;
	}

	public IReadOnlyCollection<WebDavResource> Resources => resources;
}

/// <summary>
/// Represents the response of a PROPPATCH: the result per property, empty unless the server answered 207.
/// </summary>
public sealed class ProppatchResponse : WebDavResponse
{
	private readonly IReadOnlyCollection<WebDavPropertyStatus> propertyStatuses;

	internal ProppatchResponse(int statusCode, string? description, IReadOnlyCollection<WebDavPropertyStatus> propertyStatuses) : base(statusCode, description)
	{
		this.propertyStatuses = propertyStatuses;
	}

	public IReadOnlyCollection<WebDavPropertyStatus> PropertyStatuses => propertyStatuses;
}

/// <summary>
/// Represents the response of a GET whose body is read as a stream; disposing it closes the connection's response.
/// </summary>
public sealed class WebDavStreamResponse : WebDavResponse, IDisposable
{
	private readonly HttpResponseMessage response;
	private readonly Stream stream;

	internal WebDavStreamResponse(HttpResponseMessage response, Stream stream) : base((int)response.StatusCode, response.ReasonPhrase)
	{
		this.response = response;
		this.stream = stream;
	}

	/// <summary>
	/// Gets the response body (the error page when the request did not succeed).
	/// </summary>
	public Stream Stream => stream;

	public void Dispose()
	{
		stream.Dispose();
		response.Dispose();
	}
}
