using System.Text.Json;
using System.Text.Json.Serialization;

namespace SubTotal
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(WorkingHoursInvoice))]
    internal sealed partial class WorkingHoursJsonContext : JsonSerializerContext
    {
    }
}
