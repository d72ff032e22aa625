using Android.App;
using Android.Content;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeltaRo
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
    [JsonSerializable(typeof(GoogleBillingJson))]
    [JsonSerializable(typeof(PlayProductPurchase))]

    sealed partial class GoogleBillingJsonContext : JsonSerializerContext { }
}
