namespace SubTotal;

using Android.Runtime;
using Android.Text;
using Google.Android.Material.Snackbar;
using Android.Widget;
using MeltaRo;
using static System.Convert;
using static SubTotal.StaticStrings;
using AndroidX.AppCompat.Widget;
using AndroidX.Preference;
using Google.Android.Material.TextField;

/// <summary>
/// Preference dialog that allows the user to choose a file name format.
/// </summary>
internal sealed class FileNameFormatPreferenceFragment(nint javaReference, JniHandleOwnership transfer) : PreferenceDialogFragmentCompat(javaReference, transfer)
{
	/// <summary>
	/// Called when the user/system closes the dialog 
	/// </summary>
	/// <param name="positiveResult">True, when the user clicked a "positive" button.</param>
	public override void OnDialogClosed(bool positiveResult)
	{
	}
}
