// Text device: the activity back stack, intent resolution and the intents that leave the app.
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidDevice;

/// <summary>A file picker or save dialog waiting for the device's "file" answer.</summary>
internal sealed class FileRequest
{
	public bool Save;
	public string Mime;
	public string Name;
	public Action<string> Answer;
}

internal sealed class ActivityStack
{
	readonly Device device;
	readonly List<Activity> stack = new();
	Type[] activityTypes;

	public ActivityStack(Device device) { this.device = device; }

	public IReadOnlyList<Activity> Stack => stack;
	public Activity Top => stack.Count == 0 ? null : stack[^1];
	public FileRequest PendingFile { get; set; }

	public Type[] ActivityTypes => activityTypes ??= device.AppAssembly.GetTypes()
		.Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract).ToArray();

	/// <summary>The app activity an intent starts, null if none of the app's activities takes it.</summary>
	public Type Resolve(Intent intent)
	{
		if (intent.Component != null)
			return intent.Component.Type ?? ActivityTypes.FirstOrDefault(t => t.FullName == intent.Component.ClassName || t.Name == intent.Component.ClassName);
		if (intent.Package != null && intent.Package != device.Resources.PackageName)
			return null;
		foreach (var type in ActivityTypes)
			foreach (var filter in type.GetCustomAttributes<IntentFilterAttribute>())
				if (Matches(filter, intent))
					return type;
		return null;
	}

	static bool Matches(IntentFilterAttribute filter, Intent intent)
	{
		if (intent.Action == null || !filter.Actions.Contains(intent.Action))
			return false;
		// Android adds CATEGORY_DEFAULT to every intent passed to startActivity, and a filter must
		// declare that category to match. This stub adds it to every filter, so an activity whose
		// filter lacks it still matches.
		var categories = (filter.Categories ?? []).Append(Intent.CategoryDefault);
		if (intent.Categories.Any(c => !categories.Contains(c)))
			return false;
		var scheme = intent.Data?.Scheme;
		if (filter.DataScheme == null)
			return scheme == null;
		if (!string.Equals(scheme, filter.DataScheme, StringComparison.OrdinalIgnoreCase))
			return false;
		// Only the action, the categories, the scheme and the host are compared. Android also
		// matches the filter's port, path and MIME type, which this stub never checks.
		return filter.DataHost == null || string.Equals(new System.Uri(intent.Data.ToString()).Host, filter.DataHost, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Starts the activity an intent names or another app's activity. Throws ActivityNotFoundException
	/// at once when nothing takes the intent; the launch itself runs later on the main thread.
	/// </summary>
	public void Start(Intent intent, Activity caller, int requestCode, Action<Result, Intent> resultHandler)
	{
		if (resultHandler == null && caller != null && requestCode >= 0)
			resultHandler = (code, data) => caller.PerformActivityResult(requestCode, code, data);
		var type = Resolve(intent);
		if (type == null) {
			Outside(intent, resultHandler);
			return;
		}
		device.Main.Post(() => Launch(type, intent, resultHandler));
	}

	void Launch(Type type, Intent intent, Action<Result, Intent> resultHandler)
	{
		var attr = type.GetCustomAttribute<ActivityAttribute>() ?? new ActivityAttribute();
		var flags = intent.Flags;
		var existing = stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
		bool singleTop = flags.HasFlag(ActivityFlags.SingleTop) || attr.LaunchMode == LaunchMode.SingleTop;

		if (flags.HasFlag(ActivityFlags.ClearTask) && flags.HasFlag(ActivityFlags.NewTask)) {
			var old = stack.ToList();
			Top?.PerformPause();
			Create(type, intent, resultHandler);
			foreach (var a in Enumerable.Reverse(old))
				Destroy(a);
			return;
		}
		// SingleInstance is handled here like SingleTask, inside this one stack. On Android a
		// SingleInstance activity lives alone in its own task.
		if (existing != null && (flags.HasFlag(ActivityFlags.ClearTop) || attr.LaunchMode is LaunchMode.SingleTask or LaunchMode.SingleInstance)) {
			var above = stack.Skip(stack.IndexOf(existing) + 1).ToList();
			if (singleTop || attr.LaunchMode is LaunchMode.SingleTask or LaunchMode.SingleInstance) {
				if (above.Count == 0)
					existing.PerformPause();
				else
					Top.PerformPause();
				foreach (var a in Enumerable.Reverse(above))
					Destroy(a);
				Bring(existing, intent, above.Count > 0);
				return;
			}
			Top.PerformPause();
			Create(type, intent, resultHandler);
			foreach (var a in Enumerable.Reverse(above.Prepend(existing).ToList()))
				Destroy(a);
			return;
		}
		if (singleTop && Top?.GetType() == type) {
			Top.PerformPause();
			Bring(Top, intent, false);
			return;
		}
		var previous = Top;
		previous?.PerformPause();
		Create(type, intent, resultHandler);
		if (previous != null) {
			if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
				Destroy(previous);
			else
				previous.PerformStop();
		}
	}

	void Bring(Activity activity, Intent intent, bool wasStopped)
	{
		activity.PerformNewIntent(intent);
		if (wasStopped) {
			activity.PerformRestart();
			activity.PerformStart();
		}
		activity.PerformResume();
	}

	void Create(Type type, Intent intent, Action<Result, Intent> resultHandler)
	{
		var activity = (Activity)Activator.CreateInstance(type, nonPublic: true);
		activity.Attach(device.Context);
		activity.Intent = intent;
		activity.ResultHandler = resultHandler;
		stack.Add(activity);
		try {
			activity.PerformCreate(null);
			activity.PerformStart();
			activity.PerformResume();
			BuildOptionsMenu(activity);
		}
		catch {
			stack.Remove(activity);
			throw;
		}
	}

	public void BuildOptionsMenu(Activity activity)
	{
		if (activity.IsDestroyed)
			return;
		var menu = new AndroidX.AppCompat.View.Menu.MenuBuilder(activity);
		if (activity.OnCreateOptionsMenu(menu) && activity.OnPrepareOptionsMenu(menu))
			activity.OptionsMenu = menu;
		else
			activity.OptionsMenu = null;
	}

	/// <summary>Finish: the activity leaves the stack on the next turn of the main queue.</summary>
	public void Finish(Activity activity)
	{
		if (activity.IsFinishing)
			return;
		activity.IsFinishing = true;
		device.Main.Post(() => {
			if (!stack.Contains(activity))
				return;
			if (activity == Top) {
				if (activity.LifeState == Activity.State.Resumed)
					activity.PerformPause();
				stack.Remove(activity);
				activity.ResultHandler?.Invoke(activity.ResultCode, activity.ResultData);
				if (Top is Activity below) {
					if (below.LifeState == Activity.State.Stopped) {
						below.PerformRestart();
						below.PerformStart();
					}
					below.PerformResume();
				}
				Destroy(activity);
			}
			else {
				stack.Remove(activity);
				activity.ResultHandler?.Invoke(activity.ResultCode, activity.ResultData);
				Destroy(activity);
			}
			if (stack.Count == 0)
				device.Emit("app closed");
		});
	}

	void Destroy(Activity activity)
	{
		activity.IsFinishing = true;
		stack.Remove(activity);
		if (activity.LifeState is Activity.State.Resumed)
			activity.PerformPause();
		if (activity.LifeState is Activity.State.Created or Activity.State.Started or Activity.State.Paused)
			activity.PerformStop();
		foreach (var d in device.Dialogs.Where(d => d.Context == activity).ToList())
			d.Dismiss();
		activity.PerformDestroy();
	}

	/// <summary>An intent for another app: shown as a line, or a file picker waiting for "file".</summary>
	void Outside(Intent intent, Action<Result, Intent> resultHandler)
	{
		var action = intent.Action;
		if (action == Intent.ActionChooser && intent.GetParcelableExtra(Intent.ExtraIntent) is Intent target) {
			Outside(target, resultHandler);
			return;
		}
		var data = intent.Data?.ToString();
		var scheme = intent.Data?.Scheme?.ToLowerInvariant();
		if (intent.Package != null && intent.Package != device.Resources.PackageName)
			throw new ActivityNotFoundException("No Activity found to handle " + intent + " (" + intent.Package + " is not installed)");
		if (action is Intent.ActionGetContent or Intent.ActionOpenDocument or Intent.ActionCreateDocument) {
			var save = action == Intent.ActionCreateDocument;
			PendingFile = new FileRequest {
				Save = save,
				Mime = intent.Type ?? "*/*",
				Name = intent.GetStringExtra(Intent.ExtraTitle),
				Answer = path => {
					PendingFile = null;
					if (path == null)
						resultHandler?.Invoke(Result.Canceled, null);
					else {
						var uri = ContentFiles.Register(save ? "com.android.externalstorage.documents" : "com.android.providers.media.documents", path);
						resultHandler?.Invoke(Result.Ok, new Intent().SetData(uri));
					}
				},
			};
			device.Emit(save ? $"save dialog: {PendingFile.Name} ({PendingFile.Mime})" : $"file picker: {PendingFile.Mime}");
			return;
		}
		// Android would start another app's activity for these intents and report a result to a
		// waiting caller when it finishes. Here each one only prints a line, and resultHandler is
		// never called.
		if (scheme == "mailto" || (action == Intent.ActionSend && intent.HasExtra(Intent.ExtraEmail))) {
			device.Emit("mail: " + intent.GetStringExtra(Intent.ExtraSubject));
			return;
		}
		if (action == Intent.ActionSend) {
			var stream = intent.GetParcelableExtra(Intent.ExtraStream) as Android.Net.Uri;
			device.Emit("share: " + (stream != null ? ContentFiles.PathOf(stream) ?? stream.ToString() : intent.GetStringExtra(Intent.ExtraText)));
			return;
		}
		if (action == Intent.ActionView && scheme is "http" or "https") {
			device.Browse(data);
			return;
		}
		if (action == Intent.ActionView && scheme is "content" or "file") {
			var path = ContentFiles.PathOf(intent.Data) ?? data;
			device.Emit($"view: {path} ({intent.Type ?? ContentFiles.MimeOf(path) ?? "*/*"})");
			return;
		}
		if (action != null && action.StartsWith("android.settings.")) {
			device.Emit("settings: " + action + (data != null ? " " + data : ""));
			return;
		}
		throw new ActivityNotFoundException("No Activity found to handle " + intent);
	}
}
