using Android.Views;

namespace MeltaRo;

/// <summary>
/// A custom implementation of the <see cref="Android.Views.View.IOnClickListener"/> interface that allows the use of Action delegates.
/// </summary>
/// <param name="handler">The action to execute, when <see cref="Android.Views.View.IOnClickListener.OnClick(Android.Views.View)"/> is called.</param>
internal class OnClickListener(Action? handler) : Java.Lang.Object, View.IOnClickListener
{
	/// <summary>
	/// This may be null, so a click can happen with no action attached.
	/// </summary>
	private readonly Action? handler = handler;

	public void OnClick(View v) => handler?.Invoke();
}
