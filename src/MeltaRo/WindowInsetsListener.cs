#nullable enable
// The screens ask for this listener by the name KeyboardPaddingListener; both names are one class.
global using KeyboardPaddingListener = MeltaRo.WindowInsetsListener;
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

	/// <summary>
	/// For a screen with a toolbar at its top: the toolbar takes the top inset, so its colour runs
	/// under the status bar, and the screen keeps the sides and the bottom.
	/// </summary>
	public WindowInsetsListener(View toolbar) : this((view, bars) =>
	{
		view.SetPadding(view.PaddingLeft, 0, view.PaddingRight, view.PaddingBottom);
		toolbar.SetPadding(toolbar.PaddingLeft, bars.Top, toolbar.PaddingRight, toolbar.PaddingBottom);
	}, true)
	{
	}

	/// <summary>
	/// Pads the view by the system bars and the keyboard, then hands the same insets to the
	/// callback. The insets are passed on, not consumed.
	/// </summary>
	public WindowInsetsCompat OnApplyWindowInsets(View v, WindowInsetsCompat insets)
	{
		var bars = insets.GetInsets(TypeMask | WindowInsetsCompat.Type.Ime());
		v.SetPadding(addHorizontalPadding ? bars.Left : v.PaddingLeft, bars.Top, addHorizontalPadding ? bars.Right : v.PaddingRight, bars.Bottom);
		onApply?.Invoke(v, bars);
		return insets;
	}
}
