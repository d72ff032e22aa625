#nullable enable
using Android.Views;
using AndroidX.Core.Graphics;
using AndroidX.Core.View;
using static AndroidX.Core.View.WindowInsetsCompat;

namespace MeltaRo;

/// <summary>
/// A custom implementation of the <see cref="IOnApplyWindowInsetsListener"/> interface that allows the use of Action delegates.
/// </summary>
internal sealed class WindowInsetsListener(Action<View, Insets>? onApply, bool addHorizontalPadding) : Java.Lang.Object, IOnApplyWindowInsetsListener
{
	/// <summary>
	/// This callback may be null, in which case only the padding logic applies.
	/// </summary>
	private readonly Action<View, Insets>? onApply = onApply;
	/// <summary>
	/// When this is false, the left and right insets are not turned into padding.
	/// </summary>
	private readonly bool addHorizontalPadding = addHorizontalPadding;

	/// <summary>
	/// The default bit mask to use with <see cref="WindowInsetsCompat.GetInsets(int)"/> when dispatching to interested listeners (systemBar)
	/// </summary>
	public static int TypeMask = WindowInsetsCompat.Type.SystemBars();
}
