#nullable enable
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MeltaRo;

/// <summary>
/// Sends analytics data to Mixpanel.
/// </summary>
/// <remarks>See https://developer.mixpanel.com/reference/import-events</remarks>
public static class Mixpanel
{
	/// <summary>
	/// This can be any arbitrary string without control characters (&lt; 0x20).
	/// </summary>
	public static string? ProjectToken { get; set; }

	/// <summary>
	/// Use this property to mutate dictionary values before an event is sent.
	/// This method must be thread-safe.
	/// </summary>
	public static Action<Dictionary<string, object>>? OnBeforeSend { get; set; }

	/// <summary>
	/// This is a single static slot shared by all callers, so it holds at most one outstanding send
	/// at a time.
	/// </summary>
	private static Task<HttpResponseMessage>? pendingTask;
}

/// <summary>
/// Represents an event passed to Mixpanel.
/// </summary>
internal sealed class MixpanelItem
{
	/// <summary>
	/// Gets or sets the event for the current item. This designates the event label for a given event.
	/// Additional data about the event can be held in the properties key.
	/// </summary>
	[JsonPropertyName("event")]
	public string? _event { get; set; }

	/// <summary>
	/// Gets or sets a key-value pair of event properties.
	/// </summary>
	public Dictionary<string, object>? properties { get; set; }
}
