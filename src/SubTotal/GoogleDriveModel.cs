/*
 * Declares the classes that Google Drive and OAuth JSON responses are read into, plus a
 * source-generated serializer context for the root types. The context matches camel-case JSON
 * names case-insensitively and skips null properties when writing, so these lowercase property
 * names map straight onto the wire names. GoogleException is also an error payload: a failed
 * request's body can be deserialized into it and thrown, with Message built from the nested code
 * and message.
 */
using MeltaRo;
using System;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Net.Http;
using SubTotal;
using SQLite;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SubTotal
{
	[JsonSourceGenerationOptions(WriteIndented = false, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DictionaryKeyPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonSerializable(typeof(GoogleAbout))]
	[JsonSerializable(typeof(GoogleFileList))]
	[JsonSerializable(typeof(GoogleOAuthResponse))]
	[JsonSerializable(typeof(GoogleException))]
	internal partial class GoogleJsonContext : JsonSerializerContext
	{
	}

	[Preserve(AllMembers = true)]
	internal sealed class GoogleAbout
	{
		public GoogleUser user { get; set; }
	}

	[Preserve(AllMembers = true)]
	internal sealed class GoogleUser
	{
		public string emailAddress { get; set; }
	}

	[Preserve(AllMembers = true)]
	internal sealed class GoogleFileList
	{
		public List<GFile> files { get; set; }
	}

	[Preserve(AllMembers = true)]
	internal sealed class GFile
	{
		public string id { get; set; }
		public string name { get; set; }
		public string mimeType { get; set; }
		public IList<string> parents { get; set; }
		public IDictionary<string, string> properties { get; set; }
	}

	[Preserve(AllMembers = true)]
	internal sealed class GoogleOAuthResponse
	{
		public string access_token { get; set; }
		public string refresh_token { get; set; }
		/// <summary>
		/// OAuth token lifetime, counted in seconds.
		/// </summary>
		public long expires_in { get; set; }
		public DateTime expires_at { get; set; }
		public string error { get; set; }
		public string error_description { get; set; }
	}

	[Preserve(AllMembers = true)]
	internal sealed class GoogleException : Exception
	{
		public GoogleRequestError error { get; set; }
		/// <summary>
		/// With no error object this yields just ": ", because both null-conditional parts print as
		/// empty.
		/// </summary>
		public override string Message => $"{error?.code}: {error?.message}";
	}

	[Preserve(AllMembers = true)]
	internal sealed class GoogleRequestError
	{
		public int code { get; set; }
		public string message { get; set; }
		public IList<SingleError> errors { get; set; }
	}

	[Preserve(AllMembers = true)]
	internal sealed class SingleError
	{
		public string domain { get; set; }
		public string reason { get; set; }
		public string message { get; set; }
	}
}
