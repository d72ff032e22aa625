// Stand-in of the Android platform: Android.App application and activity, run by the device's activity stack.
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidDevice;

namespace Android.App
{
	public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

	public class Application : ContextWrapper
	{
		internal readonly List<IActivityLifecycleCallbacks> LifecycleCallbacks = new();

		public Application() : base(null) { }
		public Application(nint javaReference, JniHandleOwnership transfer) : base(null) { }

		/// <summary>The running app's Application object.</summary>
		public static Context Context { get; internal set; }

		public virtual void OnCreate() { }

		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => LifecycleCallbacks.Add(callback);
		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => LifecycleCallbacks.Remove(callback);

		internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
		{
			foreach (var cb in LifecycleCallbacks.ToList())
				call(cb);
		}

		public interface IActivityLifecycleCallbacks
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityStarted(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityStopped(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityDestroyed(Activity activity);
		}
	}

	public class Activity : ContextThemeWrapper
	{
		internal enum State { Initialized, Created, Started, Resumed, Paused, Stopped, Destroyed }

		internal State LifeState;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal Action<Result, Intent> ResultHandler;
		internal AndroidX.AppCompat.View.Menu.MenuBuilder OptionsMenu;
		Window window;
		LayoutInflater inflater;
		MenuInflater menuInflater;

		public Activity() : base(null, 0) { }

		public Intent Intent { get; set; }
		public bool IsFinishing { get; internal set; }
		public bool IsDestroyed => LifeState == State.Destroyed;
		public Application Application => Device.Current.App;

		public virtual Window Window => window ??= new Window(this);
		public LayoutInflater LayoutInflater => inflater ??= LayoutInflater.From(this);
		public virtual MenuInflater MenuInflater => menuInflater ??= new MenuInflater(this);

		public virtual void SetContentView(int layoutResID)
		{
			Window.Content.RemoveAllViews();
			LayoutInflater.Inflate(layoutResID, Window.Content, true);
		}

		public virtual void SetContentView(View view)
		{
			Window.Content.RemoveAllViews();
			Window.Content.AddView(view);
		}

		public virtual View FindViewById(int id) => Window.DecorView.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

		public override void StartActivity(Intent intent) => Device.Current.Activities.Start(intent, this, -1, null);

		public virtual void StartActivityForResult(Intent intent, int requestCode) => Device.Current.Activities.Start(intent, this, requestCode, null);

		public void SetResult(Result resultCode) => SetResult(resultCode, null);

		public void SetResult(Result resultCode, Intent data)
		{
			ResultCode = resultCode;
			ResultData = data;
		}

		public virtual void Finish() => Device.Current.Activities.Finish(this);

		public void RunOnUiThread(Action action)
		{
			if (Device.Current.Main.IsCurrent)
				action();
			else
				Device.Current.Main.Post(action);
		}

		public void InvalidateOptionsMenu() => Device.Current.Main.Post(() => Device.Current.Activities.BuildOptionsMenu(this));

		public virtual void OnBackPressed() => Finish();

		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public virtual void OnConfigurationChanged(Configuration newConfig) { }

		protected virtual void OnCreate(Bundle savedInstanceState) => Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
		protected virtual void OnStart() => Application?.Dispatch(c => c.OnActivityStarted(this));
		protected virtual void OnRestart() { }
		protected virtual void OnResume() => Application?.Dispatch(c => c.OnActivityResumed(this));
		protected virtual void OnPause() => Application?.Dispatch(c => c.OnActivityPaused(this));
		protected virtual void OnStop() => Application?.Dispatch(c => c.OnActivityStopped(this));
		protected virtual void OnDestroy() => Application?.Dispatch(c => c.OnActivityDestroyed(this));
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		// The device's entry points into the protected lifecycle.
		internal void PerformCreate(Bundle state) { LifeState = State.Created; OnCreate(state); }
		/// <summary>
		/// No override is checked for calling its base method, unlike Android, which throws
		/// SuperNotCalledException. An override that skips the base call here silently drops the
		/// lifecycle callbacks that the base method dispatches.
		/// </summary>
		internal void PerformStart() { LifeState = State.Started; OnStart(); }
		internal void PerformRestart() => OnRestart();
		internal void PerformResume() { LifeState = State.Resumed; OnResume(); }
		internal void PerformPause() { LifeState = State.Paused; OnPause(); }
		internal void PerformStop() { LifeState = State.Stopped; OnStop(); }
		internal void PerformDestroy() { LifeState = State.Destroyed; OnDestroy(); }
		internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
		internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
	}
}
