using System.Text.Json;
using System.Text.Json.Serialization;
using MeltaRo;

namespace SubTotal
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
    [JsonSerializable(typeof(GoogleAbout))]
    [JsonSerializable(typeof(GoogleFileList))]
    [JsonSerializable(typeof(GoogleError))]
    [JsonSerializable(typeof(GoogleOAuthResponse))]

    sealed partial class GoogleJsonContext : JsonSerializerContext { }
}
