namespace SubTotal;

using Android.Content;
using MeltaRo;
using static Android.Net.Uri;
using AndroidX.Fragment.App;
using Google.Android.Material.BottomSheet;

/// <summary>
/// Provides functionality for generating and managing QR codes related to payment information.
/// </summary>
internal static class QrCode
{
}
