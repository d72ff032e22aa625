// Stand-in of the Android platform: AndroidX.Activity (component activity, back dispatcher, activity result launchers and contracts).
using Android.App;
using Android.Content;
using AndroidDevice;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;

namespace AndroidX.Activity
{
	public class ComponentActivity : Android.App.Activity
	{
		OnBackPressedDispatcher dispatcher;

		public OnBackPressedDispatcher OnBackPressedDispatcher => dispatcher ??= new OnBackPressedDispatcher(() => base.OnBackPressed(), this);

		public override void OnBackPressed() => OnBackPressedDispatcher.OnBackPressed();

		/// <summary>
		/// There is no lifecycle check in this stub, so registering after the activity has started
		/// works. AndroidX throws IllegalStateException when a LifecycleOwner registers once it is
		/// STARTED.
		/// </summary>
		public ActivityResultLauncher RegisterForActivityResult(ActivityResultContract contract, IActivityResultCallback callback) =>
			new Launcher(() => this, contract, callback);
	}

	public abstract class OnBackPressedCallback : Java.Lang.Object
	{
		internal OnBackPressedDispatcher Dispatcher;

		protected OnBackPressedCallback(bool enabled) { Enabled = enabled; }

		public bool Enabled { get; set; }

		public abstract void HandleOnBackPressed();

		public void Remove() => Dispatcher?.Remove(this);
	}

	public sealed class OnBackPressedDispatcher : Java.Lang.Object
	{
		readonly List<(Java.Lang.Object Owner, OnBackPressedCallback Callback)> callbacks = new();
		readonly Action fallback;
		readonly Android.App.Activity activity;

		internal OnBackPressedDispatcher(Action fallback, Android.App.Activity activity)
		{
			this.fallback = fallback;
			this.activity = activity;
		}

		/// <summary>The callback works while its owner (activity or fragment) lives.</summary>
		public void AddCallback(Java.Lang.Object owner, OnBackPressedCallback onBackPressedCallback)
		{
			onBackPressedCallback.Dispatcher = this;
			callbacks.Add((owner, onBackPressedCallback));
		}

		public void AddCallback(OnBackPressedCallback onBackPressedCallback) => AddCallback(null, onBackPressedCallback);

		internal void Remove(OnBackPressedCallback callback) => callbacks.RemoveAll(c => c.Callback == callback);

		public bool HasEnabledCallbacks() => callbacks.Any(c => c.Callback.Enabled && Alive(c.Owner));

		static bool Alive(Java.Lang.Object owner) => owner switch {
			Android.App.Activity a => !a.IsDestroyed,
			AndroidX.Fragment.App.Fragment f => f.IsAdded,
			_ => true,
		};

		/// <summary>The newest enabled callback handles the press; else the fragment back stack pops; else the activity finishes.</summary>
		public void OnBackPressed()
		{
			callbacks.RemoveAll(c => !Alive(c.Owner));
			for (int i = callbacks.Count - 1; i >= 0; i--)
				if (callbacks[i].Callback.Enabled) {
					callbacks[i].Callback.HandleOnBackPressed();
					return;
				}
			if (activity is AndroidX.Fragment.App.FragmentActivity fa && fa.SupportFragmentManager.BackStackEntryCount > 0) {
				fa.SupportFragmentManager.PopBackStack();
				return;
			}
			fallback();
		}
	}

	// A launcher that starts its contract's intent and hands the parsed result to the callback.
	internal sealed class Launcher(Func<Android.App.Activity> activity, ActivityResultContract contract, IActivityResultCallback callback) : ActivityResultLauncher
	{
		public override void Launch(Java.Lang.Object input)
		{
			var host = activity() ?? throw new InvalidOperationException("the launcher's activity is gone");
			var intent = contract.CreateIntent(host, input);
			Device.Current.Activities.Start(intent, host, 0, (code, data) =>
				Device.Current.Main.Post(() => callback.OnActivityResult(contract.ParseResult((int)code, data))));
		}
	}
}

namespace AndroidX.Activity.Result
{
	public abstract class ActivityResultLauncher : Java.Lang.Object
	{
		public abstract void Launch(Java.Lang.Object input);
		/// <summary>
		/// The body is empty in this stub, so the launcher keeps working after Unregister. AndroidX
		/// drops the callback from the registry.
		/// </summary>
		public void Unregister() { }
	}

	public interface IActivityResultCallback
	{
		void OnActivityResult(Java.Lang.Object result);
	}

	public sealed class ActivityResult : Java.Lang.Object
	{
		public ActivityResult(int resultCode, Intent data)
		{
			ResultCode = resultCode;
			Data = data;
		}

		public int ResultCode { get; }
		public Intent Data { get; }
	}
}

namespace AndroidX.Activity.Result.Contract
{
	public abstract class ActivityResultContract : Java.Lang.Object
	{
		public abstract Intent CreateIntent(Context context, Java.Lang.Object input);
		public abstract Java.Lang.Object ParseResult(int resultCode, Intent intent);
	}

	public static class ActivityResultContracts
	{
		public class GetContent : ActivityResultContract
		{
			public override Intent CreateIntent(Context context, Java.Lang.Object input) =>
				new Intent(Intent.ActionGetContent).AddCategory(Intent.CategoryOpenable).SetType((string)input);

			public override Java.Lang.Object ParseResult(int resultCode, Intent intent) =>
				resultCode == (int)Android.App.Result.Ok ? intent?.Data : null;
		}

		public class StartActivityForResult : ActivityResultContract
		{
			public override Intent CreateIntent(Context context, Java.Lang.Object input) => (Intent)input;

			public override Java.Lang.Object ParseResult(int resultCode, Intent intent) => new ActivityResult(resultCode, intent);
		}
	}
}
