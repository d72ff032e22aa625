using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using MeltaRo;

namespace SubTotal
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonSerializable(typeof(DropboxAccount))]
    [JsonSerializable(typeof(DropboxMetadata))]
    [JsonSerializable(typeof(DropboxArgs))]
    [JsonSerializable(typeof(DropboxOAuthResponse))]
    [JsonSerializable(typeof(DropboxError))]
    [JsonSerializable(typeof(DropboxException))]

    sealed partial class DropboxJsonContext : JsonSerializerContext { }
}
