#nullable enable
using Android.Views;

namespace MeltaRo;

/// <summary>
/// Pads a dialog's window by the system bars and the keyboard, for windows that draw behind them.
/// </summary>
internal sealed class DialogPaddingListener(Window window) : Java.Lang.Object, View.IOnApplyWindowInsetsListener
{
	public WindowInsets OnApplyWindowInsets(View v, WindowInsets insets)
	{
		var bars = insets.GetInsets(WindowInsets.Type.SystemBars() | WindowInsets.Type.Ime());
		window.DecorView.SetPadding(bars.Left, bars.Top, bars.Right, bars.Bottom);
		return insets;
	}
}
