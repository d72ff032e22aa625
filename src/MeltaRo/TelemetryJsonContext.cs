using System.Text.Json.Serialization;

namespace MeltaRo;

/// <summary>
/// Provides a source-generated JSON serialization context for the telemetry data sent to Mixpanel.
/// </summary>
[JsonSerializable(typeof(MixpanelItem[]))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(ulong))]
[JsonSerializable(typeof(long))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class TelemetryJsonContext : JsonSerializerContext
{
}
