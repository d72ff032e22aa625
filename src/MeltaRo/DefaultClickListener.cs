using System;
using Android.Views;
using Java.Lang;

namespace MeltaRo
{
	/// <summary>
	/// This invokes the method in the callback parameter when the click is triggered. Functionally equivalent to the "new EventHandler((sender, e) => { });" constructor on a Button.Click event.
	/// </summary>
	internal sealed class DefaultClickListener : Java.Lang.Object, View.IOnClickListener
	{
		private Action callback;
		/// <summary>
		/// The callback is stored as given; a null callback makes every click throw.
		/// </summary>
		public DefaultClickListener(Action callback) => this.callback = callback;
		public void OnClick(View v) => callback.Invoke();
	}
}
