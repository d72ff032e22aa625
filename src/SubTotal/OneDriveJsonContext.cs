using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeltaRo;

namespace SubTotal
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonSerializable(typeof(DriveItemCreateUploadSessionRequestBody))]
    [JsonSerializable(typeof(DriveItem))]
    [JsonSerializable(typeof(UploadSession))]
    [JsonSerializable(typeof(Dictionary<string, object>))]
    [JsonSerializable(typeof(GraphAuthResult))]
    [JsonSerializable(typeof(OneDriveError))]
    [JsonSerializable(typeof(OneDriveException))]

    sealed partial class OneDriveJsonContext : JsonSerializerContext { }
}
