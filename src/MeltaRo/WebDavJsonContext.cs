using System.Text.Json.Serialization;

namespace MeltaRo;

/// <summary>
/// Provides a JSON serialization context for objects related to WebDAV operations, enabling source-generated
/// serialization with optimized performance and type safety.
/// </summary>
/// <remarks>Use this context to serialize and deserialize WebDAV-related types, such as credentials, when
/// working with WebDAV protocols. Source generation ensures compatibility and efficiency, but only the types explicitly
/// referenced in this context are supported. This context complies with Trimming and NativeAOT requirements for modern
/// .NET applications.</remarks>
[JsonSerializable(typeof(WebDavCredentials), GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class WebDavJsonContext : JsonSerializerContext
{
}
