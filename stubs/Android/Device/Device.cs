// Text device: starts the app on the Android stand-in, runs commands on its main thread and shows its screen as text.
using System.Reflection;
using Android.App;
using Android.Views;

namespace AndroidDevice;

public sealed partial class Device : IDisposable
{
	readonly TextWriter output;
	readonly object outputGate = new();
	readonly Dictionary<string, PreferencesFile> preferences = new();
	internal readonly Dictionary<string, Java.Lang.Object> Services = new();

	/// <summary>The device the stand-in talks to (one app runs per process).</summary>
	public static Device Current { get; private set; }

	public Device(string dataDir, Assembly appAssembly, TextWriter output)
	{
		this.output = output ?? TextWriter.Null;
		AppAssembly = appAssembly;
		DataDir = Path.GetFullPath(dataDir ?? "device-data");
		BinDir = Path.GetDirectoryName(appAssembly.Location);
		Directory.CreateDirectory(DataDir);
		var installed = Path.Combine(DataDir, "installed");
		if (!File.Exists(installed))
			File.WriteAllText(installed, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
		InstallTime = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(File.ReadAllText(installed).Trim()));
		Current = this;
		Resources = new ResourceTable(appAssembly, BinDir);
		Main = new MainThread(e => Report(e));
		Activities = new ActivityStack(this);
		Context = new AppContext(this, null);
	}

	public Assembly AppAssembly { get; }
	/// <summary>The app's data folder: files/, cache/, shared_prefs/ live here.</summary>
	public string DataDir { get; }
	/// <summary>The folder of the app's binaries, with Resources/ and Assets/.</summary>
	public string BinDir { get; }
	public DateTimeOffset InstallTime { get; }
	/// <summary>Pixels per dp of the device's screen.</summary>
	public float Density { get; set; } = 2f;
	/// <summary>How long the app must stay quiet after a command before the screen is shown.</summary>
	public int QuietMillis { get; set; } = 300;
	/// <summary>The longest a command waits for the app to become quiet.</summary>
	public int SettleTimeoutMillis { get; set; } = 10000;

	/// <summary>Everything the device printed besides screens: toasts, intents leaving the app, errors.</summary>
	public List<string> Events { get; } = new();
	/// <summary>Exceptions that escaped the app's code.</summary>
	public List<Exception> Errors { get; } = new();

	internal ResourceTable Resources { get; }
	internal MainThread Main { get; }
	internal ActivityStack Activities { get; }
	internal AppContext Context { get; }
	internal Application App { get; private set; }
	internal List<Dialog> Dialogs { get; } = new();
	// The dialogs on screen: a dialog of an activity below the top one is hidden behind it.
	internal List<Dialog> ShownDialogs => Dialogs.Where(d => d.Context is not Activity a || a == Activities.Top).ToList();
	internal List<AndroidX.AppCompat.Widget.PopupMenu> Popups { get; } = new();
	internal View Focused { get; private set; }
	// The action of the last snackbar shown, for "tap snackbar".
	internal Action Snackbar { get; set; }
	int inflight;

	/// <summary>The activity on top of the stack, null once the app has closed.</summary>
	public Activity TopActivity => Activities.Top;
	public IReadOnlyList<Activity> ActivityStack => Activities.Stack;

	/// <summary>Creates the [Application] class, runs OnCreate and starts the MainLauncher activity, then prints the screen.</summary>
	public void Start()
	{
		try {
			Launch();
		}
		catch (Exception e) {
			Report(e is TargetInvocationException t ? t.InnerException : e);
		}
		Settle();
		Print(Screen());
	}

	void Launch()
	{
		Main.Invoke(() => {
			var type = AppAssembly.GetTypes().FirstOrDefault(t => t.IsDefined(typeof(ApplicationAttribute), false) && typeof(Application).IsAssignableFrom(t))
				?? typeof(Application);
			// The context is set before the constructor runs, as Android has it before any app code.
			var app = (Application)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
			Application.Context = app;
			App = app;
			var ctor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, [typeof(nint), typeof(Android.Runtime.JniHandleOwnership)])
				?? type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes);
			ctor.Invoke(app, ctor.GetParameters().Length == 2 ? [(nint)0, Android.Runtime.JniHandleOwnership.DoNotTransfer] : null);
			app.Attach(Context);
			app.OnCreate();
			var launcher = Activities.ActivityTypes.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
				?? throw new InvalidOperationException("no activity has MainLauncher = true");
			var intent = new Android.Content.Intent(Android.Content.Intent.ActionMain).AddCategory(Android.Content.Intent.CategoryLauncher)
				.SetFlags(Android.Content.ActivityFlags.NewTask);
			intent.Component = new Android.Content.ComponentName(Context.PackageName, launcher.FullName) { Type = launcher };
			Activities.Start(intent, null, -1, null);
		});
	}

	/// <summary>Runs one command, lets the app settle and prints the screen (not after quit). Returns the screen, or null after quit.</summary>
	public string Run(string commandLine)
	{
		commandLine = commandLine?.Trim();
		if (string.IsNullOrEmpty(commandLine) || commandLine.StartsWith('#'))
			return null;
		Print("> " + commandLine);
		bool quit = false;
		try {
			quit = Execute(commandLine);
		}
		catch (Exception e) {
			Emit("error: " + (e is TargetInvocationException t ? t.InnerException : e).Message);
		}
		if (quit)
			return null;
		Settle();
		var screen = Screen();
		Print(screen);
		return screen;
	}

	/// <summary>Waits until the main queue is empty and background work has stopped for QuietMillis (at most SettleTimeoutMillis).</summary>
	public void Settle() => Settle(SettleTimeoutMillis);

	void Settle(int timeoutMillis)
	{
		var clock = MainThread.Clock;
		var deadline = clock.ElapsedMilliseconds + timeoutMillis;
		var quietSince = clock.ElapsedMilliseconds;
		long completed = ThreadPool.CompletedWorkItemCount;
		while (clock.ElapsedMilliseconds < deadline) {
			Thread.Sleep(10);
			var now = clock.ElapsedMilliseconds;
			var done = ThreadPool.CompletedWorkItemCount;
			if (Main.IsBusy(QuietMillis) || Main.LastActivity > quietSince || ThreadPool.PendingWorkItemCount > 0
				|| done != completed || Volatile.Read(ref inflight) > 0)
				quietSince = now;
			completed = done;
			if (now - quietSince >= QuietMillis)
				return;
		}
	}

	/// <summary>Lets the app run for the given time, then settle.</summary>
	public void Wait(int millis)
	{
		Thread.Sleep(millis);
		Settle();
	}

	/// <summary>Runs code on the app's main thread (for tests reading or changing views).</summary>
	public T OnMain<T>(Func<T> func) => Main.Invoke(func);
	public void OnMain(Action action) => Main.Invoke(action);

	internal void BeginRequest() => Interlocked.Increment(ref inflight);
	internal void EndRequest() => Interlocked.Decrement(ref inflight);

	internal void Print(string text)
	{
		lock (outputGate) {
			output.WriteLine(text);
			output.Flush();
		}
	}

	/// <summary>A line the app caused (toast, share, view ...): printed and kept in Events.</summary>
	internal void Emit(string line)
	{
		lock (outputGate)
			Events.Add(line);
		Print(line);
	}

	internal void Report(Exception e)
	{
		lock (outputGate)
			Errors.Add(e);
		Emit("exception: " + e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
	}

	internal void Focus(View view)
	{
		Focused?.SetFocused(false);
		Focused = view;
		view?.SetFocused(true);
	}

	// Preferences the app holds on to (in static fields) follow the current device.
	internal PreferencesFollower Preferences(string name) => new(name);

	internal PreferencesFile PreferencesFile(string name)
	{
		lock (preferences) {
			if (!preferences.TryGetValue(name, out var file))
				preferences[name] = file = new PreferencesFile(Path.Combine(DataDir, "shared_prefs", name + ".json"));
			return file;
		}
	}

	public void Dispose()
	{
		Main.Stop();
		if (Current == this)
			Current = null;
	}
}
