using System.Text.Json.Serialization;
using SubTotal;

namespace MeltaRo;

/// <summary>
/// Provides a JSON serialization context for types related to Gumroad license data, enabling source-generated
/// serialization with support for Trimming and NativeAOT compatibility.
/// </summary>
/// <remarks>Use this context to serialize and deserialize <see cref="GumroadLicense"/> objects with optimized
/// performance and reduced assembly size. Only the types specified in the attributes are supported; types not listed
/// will not be available for serialization using this context. This class is typically used in scenarios requiring
/// high-performance or size-constrained applications, such as mobile or trimmed deployments.</remarks>
[JsonSerializable(typeof(GumroadLicense), GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class GumroadJsonContext : JsonSerializerContext
{
}
