// Text device: the commands that tap, type, pick and navigate in the app.
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.View.Menu;
using AndroidX.Preference;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Button;
using Google.Android.Material.DatePicker;
using Google.Android.Material.Navigation;
using Google.Android.Material.TextField;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using PopupMenu = AndroidX.AppCompat.Widget.PopupMenu;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace AndroidDevice;

public sealed partial class Device
{
	sealed class CommandException(string message) : Exception(message) { }

	static CommandException Fail(string message) => new(message);

	/// <summary>Runs one command; true means quit.</summary>
	bool Execute(string line)
	{
		var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var verb = words[0].ToLowerInvariant();
		string Arg(int i) => i < words.Length ? words[i] : throw Fail(verb + ": missing argument");
		int Number(int i) => int.TryParse(Arg(i), out var n) ? n : throw Fail(verb + ": " + Arg(i) + " is no number");
		string Rest(int from) => from < words.Length ? line.Split(' ', from + 1, StringSplitOptions.RemoveEmptyEntries)[from] : throw Fail(verb + ": missing argument");

		switch (verb) {
			case "quit":
				return true;
			case "screen":
				return false;
			case "wait":
				Wait(Number(1));
				return false;
			case "jobs":
				RunJobs();
				return false;
		}
		Main.Invoke(() => {
			switch (verb) {
				case "tap":
					if (words.Length > 2)
						TapRow(FindView(Arg(1)), Number(2), false);
					else
						Tap(Arg(1));
					break;
				case "long":
					if (words.Length > 2)
						TapRow(FindView(Arg(1)), Number(2), true);
					else if (!FindView(Arg(1)).PerformLongClick())
						throw Fail(Arg(1) + " does not react to a long click");
					break;
				case "type":
					TypeText(Arg(1), words.Length > 2 ? Rest(2).Replace("\\n", "\n") : "");
					break;
				case "pick":
					Pick(FindView(Arg(1)), Number(2));
					break;
				case "dialog":
					DialogCommand(Arg(1), words.Length > 2 ? Number(2) : -1);
					break;
				case "menu":
					MenuCommand(Rest(1));
					break;
				case "back":
					Back();
					break;
				case "nav":
					Nav(Arg(1));
					break;
				case "date":
					Date(Arg(1));
					break;
				case "check":
					Check(FindView(Arg(1)));
					break;
				case "drag":
					Drag(FindView(Arg(1)), Number(2), Number(3));
					break;
				case "file":
					AnswerFile(Rest(1));
					break;
				case "pref":
					Pref(Arg(1), words.Length > 2 ? Rest(2) : null);
					break;
				case "intent":
					IntentCommand(words.Skip(1).ToArray());
					break;
				case "touch":
					Touch(FindView(Arg(1)), float.Parse(Arg(2), CultureInfo.InvariantCulture), float.Parse(Arg(3), CultureInfo.InvariantCulture));
					break;
				default:
					throw Fail("unknown command " + verb);
			}
		});
		return false;
	}

	// Where views are looked for: the top dialog's content, else the top activity.
	IEnumerable<View> Roots()
	{
		var dialogs = ShownDialogs;
		for (int i = dialogs.Count - 1; i >= 0; i--)
			yield return dialogs[i].Window.DecorView;
		if (Activities.Top is Activity top)
			yield return top.Window.DecorView;
	}

	static View FindShown(View v, int id)
	{
		if (v.Visibility != ViewStates.Visible)
			return null;
		if (v.Id == id)
			return v;
		if (v is ViewGroup g)
			foreach (var c in g.Children)
				if (FindShown(c, id) is View found)
					return found;
		return null;
	}

	/// <summary>The visible view with this id name, in the top dialog or else the top activity.</summary>
	public View FindView(string idName)
	{
		var id = Resources.GetId("id", idName);
		if (id == 0)
			return FindByType(idName);
		return Main.Invoke(() => {
			foreach (var root in Roots())
				if (FindShown(root, id) is View v)
					return v;
			// Toolbar action items have views too.
			foreach (var root in Roots())
				if (root.FindViewById(id) is View v && v.IsShown)
					return v;
			throw Fail("no visible view " + idName);
		});
	}

	// Views without an id are named by their class (ColorWheel).
	View FindByType(string typeName) => Main.Invoke(() => {
		View Search(View v) => v.Visibility != ViewStates.Visible ? null
			: v.GetType().Name == typeName ? v
			: v is ViewGroup g ? g.Children.Select(Search).FirstOrDefault(f => f != null) : null;
		foreach (var root in Roots())
			if (Search(root) is View v)
				return v;
		throw Fail("no id or visible view named " + typeName);
	});

	/// <summary>The text of the visible view with this id name.</summary>
	public string Text(string idName) => Main.Invoke(() => (FindView(idName) as TextView)?.Text);

	void Tap(string idName)
	{
		if (idName == "snackbar") {
			(Snackbar ?? throw Fail("no snackbar with an action"))();
			Snackbar = null;
			return;
		}
		var view = FindView(idName);
		// A device ignores a touch on a disabled view, while PerformClick would still run its
		// listener, so this command fails instead.
		if (!view.Enabled)
			throw Fail(idName + " is disabled");
		switch (view) {
			case Toolbar toolbar:
				toolbar.PerformNavigationClick();
				return;
			case TextInputLayout til:
				til.PerformEndIconClick();
				return;
		}
		if (view is EditText)
			view.RequestFocus();
		if (!view.PerformClick() && view is not EditText)
			throw Fail(idName + " does not react to a tap");
	}

	static View Clickable(View v, bool longClick)
	{
		if (longClick ? v.HasLongClickHandler : v.HasClickHandler)
			return v;
		if (v is ViewGroup g)
			foreach (var c in g.Children)
				if (c.Visibility == ViewStates.Visible && Clickable(c, longClick) is View found)
					return found;
		return null;
	}

	void TapRow(View view, int row, bool longClick)
	{
		switch (view) {
			case RecyclerView rv:
				rv.Rebind();
				if (row < 0 || row >= rv.Holders.Count)
					throw Fail("the list has " + rv.Holders.Count + " rows");
				var target = Clickable(rv.Holders[row].ItemView, longClick) ?? throw Fail("row " + row + " does not react");
				if (longClick)
					target.PerformLongClick();
				else
					target.PerformClick();
				break;
			case AutoCompleteTextView or Spinner when !longClick:
				Pick(view, row);
				break;
			case ViewGroup group:
				// In other containers N is the N-th visible child (a palette's colour buttons).
				var children = group.Children.Where(c => c.Visibility == ViewStates.Visible).ToList();
				if (row < 0 || row >= children.Count)
					throw Fail("the view has " + children.Count + " visible children");
				var child = Clickable(children[row], longClick) ?? throw Fail("child " + row + " does not react");
				if (longClick)
					child.PerformLongClick();
				else
					child.PerformClick();
				break;
			default:
				throw Fail("not a list");
		}
	}

	void TypeText(string idName, string text)
	{
		var view = FindView(idName);
		if (view is TextInputLayout til)
			view = til.EditText;
		if (view is not EditText edit)
			throw Fail(idName + " is not a text field");
		if (!edit.Enabled)
			throw Fail(idName + " is disabled");
		edit.RequestFocus();
		// The whole text is set in one step, so text watchers see a single change. Typing on a
		// device changes the text key by key.
		edit.Text = text;
	}

	static void Pick(View view, int n)
	{
		switch (view) {
			case TextInputLayout { EditText: AutoCompleteTextView inner }:
				inner.PerformPick(n);
				break;
			case AutoCompleteTextView ac:
				ac.PerformPick(n);
				break;
			case Spinner spinner:
				spinner.SetSelection(n);
				break;
			default:
				throw Fail("not a dropdown");
		}
	}

	Dialog TopDialog => ShownDialogs.LastOrDefault() ?? throw Fail("no dialog is open");

	void DialogCommand(string what, int n)
	{
		if (TopDialog is not AlertDialog alert)
			throw Fail("the dialog has no buttons");
		switch (what) {
			case "positive": alert.Press(-1); break;
			case "negative": alert.Press(-2); break;
			case "neutral": alert.Press(-3); break;
			case "item": alert.PressItem(n); break;
			default: throw Fail("dialog positive|negative|neutral|item N");
		}
	}

	MenuItemImpl FindItem(MenuBuilder menu, string titleOrId)
	{
		var id = titleOrId.All(char.IsDigit) ? int.Parse(titleOrId) : Resources.GetId("id", titleOrId);
		return menu.Items.FirstOrDefault(i => i.IsVisible && string.Equals(i.Title, titleOrId, StringComparison.OrdinalIgnoreCase))
			?? menu.Items.FirstOrDefault(i => i.IsVisible && id != 0 && i.ItemId == id);
	}

	void MenuCommand(string titleOrId)
	{
		if (Popups.Count > 0) {
			var popup = Popups[^1];
			var item = FindItem((MenuBuilder)(popup.OpenSubMenu ?? popup.Menu), titleOrId) ?? throw Fail("the menu has no item " + titleOrId);
			if (!item.IsEnabled)
				throw Fail(titleOrId + " is disabled");
			popup.Choose(item);
			return;
		}
		var top = Activities.Top ?? throw Fail("no activity");
		var toolbar = Find<Toolbar>(top.Window.DecorView);
		var found = (toolbar != null ? FindItem(toolbar.MenuImpl, titleOrId) : null) ?? (top.OptionsMenu != null ? FindItem(top.OptionsMenu, titleOrId) : null)
			?? throw Fail("no menu item " + titleOrId);
		if (!found.IsEnabled)
			throw Fail(titleOrId + " is disabled");
		void Select(IMenuItem item)
		{
			if (toolbar != null && toolbar.MenuImpl.FindItem(item.ItemId) == item && toolbar.PerformMenuItemClick(item))
				return;
			top.OnOptionsItemSelected(item);
		}
		if (found.HasSubMenu) {
			// A sub-menu of the toolbar opens as a popup whose choice goes to the toolbar.
			var popup = new PopupMenu(top, toolbar);
			foreach (var i in ((MenuBuilder)found.SubMenu).Items)
				((MenuBuilder)popup.Menu).Adopt(i);
			popup.MenuItemClick += (s, e) => Select(e.Item);
			popup.Show();
			return;
		}
		Select(found);
	}

	void Back()
	{
		if (Popups.Count > 0) {
			var popup = Popups[^1];
			if (popup.OpenSubMenu != null)
				popup.OpenSubMenu = null;
			else
				popup.Dismiss();
			return;
		}
		if (Activities.PendingFile is FileRequest request) {
			request.Answer(null);
			return;
		}
		if (ShownDialogs.Count > 0) {
			// Android ignores back silently while a dialog that cannot be cancelled is shown. This
			// command fails instead.
			if (!TopDialog.Cancelable)
				throw Fail("the dialog cannot be cancelled");
			TopDialog.Cancel();
			return;
		}
		(Activities.Top ?? throw Fail("no activity")).OnBackPressed();
	}

	void Nav(string idName)
	{
		var top = Activities.Top ?? throw Fail("no activity");
		var nav = Find<NavigationBarView>(top.Window.DecorView) ?? throw Fail("no bottom navigation");
		var id = Resources.GetId("id", idName);
		if (nav.Menu.FindItem(id) == null)
			throw Fail("the navigation has no item " + idName);
		nav.SelectedItemId = id;
	}

	void Date(string day)
	{
		if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
			throw Fail("date YYYY-MM-DD");
		var picker = ShownDialogs.LastOrDefault(d => d.Owner is MaterialDatePicker)?.Owner as MaterialDatePicker ?? throw Fail("no date picker is open");
		picker.Confirm(date);
	}

	static void Check(View view)
	{
		if (!view.Enabled)
			throw Fail("the view is disabled");
		switch (view) {
			case MaterialButton { Parent: MaterialButtonToggleGroup group } b:
				group.Check(b.Id);
				break;
			case MaterialButton b:
				b.Checked = !b.Checked;
				break;
			case CompoundButton cb:
				cb.Toggle();
				break;
			default:
				throw Fail("not a checkable view");
		}
	}

	void Drag(View view, int from, int to)
	{
		if (view is not RecyclerView rv)
			throw Fail("not a list");
		var callback = rv.TouchHelper?.TouchCallback ?? throw Fail("the list's rows cannot be dragged");
		rv.Rebind();
		if (from < 0 || from >= rv.Holders.Count || to < 0 || to >= rv.Holders.Count)
			throw Fail("the list has " + rv.Holders.Count + " rows");
		var holder = rv.Holders[from];
		if ((callback.GetMovementFlags(rv, holder) >> 16 & 0xFF) == 0)
			throw Fail("row " + from + " cannot be dragged");
		callback.OnSelectedChanged(holder, ItemTouchHelper.ActionStateDrag);
		for (int pos = from; pos != to;) {
			var next = pos < to ? pos + 1 : pos - 1;
			// On a device ItemTouchHelper follows every OnMove that returns true with a call to
			// OnMoved. This loop never calls OnMoved.
			if (!callback.OnMove(rv, holder, rv.Holders[next]))
				break;
			rv.Rebind();
			holder = rv.Holders[next];
			pos = next;
		}
		callback.OnSelectedChanged(null, ItemTouchHelper.ActionStateIdle);
		callback.ClearView(rv, holder);
	}

	void AnswerFile(string answer)
	{
		var request = Activities.PendingFile ?? throw Fail("no file picker or save dialog is open");
		if (answer == "cancel") {
			request.Answer(null);
			return;
		}
		var path = Path.GetFullPath(answer);
		if (!request.Save && !System.IO.File.Exists(path))
			throw Fail("no file " + path);
		request.Answer(path);
	}

	void Pref(string key, string value)
	{
		var top = Activities.Top ?? throw Fail("no activity");
		var list = Find<PreferenceListView>(top.Window.DecorView) ?? throw Fail("no preferences are shown");
		var p = list.Fragment.FindPreference(key) ?? throw Fail("no preference " + key);
		if (!p.Visible)
			throw Fail("preference " + key + " is hidden");
		if (value == null) {
			p.PerformClick();
			return;
		}
		if (!p.Enabled)
			throw Fail("preference " + key + " is disabled");
		switch (p) {
			case ListPreference lp:
				var values = lp.GetEntryValues();
				var index = Array.IndexOf(values, value);
				if (index < 0)
					index = Array.FindIndex(lp.GetEntries(), e => string.Equals(e, value, StringComparison.OrdinalIgnoreCase));
				if (index < 0)
					throw Fail(key + " takes one of: " + string.Join(", ", values));
				if (lp.CallChangeListener(values[index]))
					lp.Value = values[index];
				break;
			case TwoStatePreference two:
				var on = value.ToLowerInvariant() switch { "true" or "on" or "1" => true, "false" or "off" or "0" => false, _ => throw Fail(key + " takes on|off") };
				if (two.CallChangeListener(on))
					two.Checked = on;
				break;
			default:
				throw Fail(key + " takes no value");
		}
	}

	void IntentCommand(string[] args)
	{
		if (args.Length == 0)
			throw Fail("intent ACTION key=value ...");
		var intent = new Intent(args[0]).AddFlags(ActivityFlags.NewTask);
		foreach (var pair in args.Skip(1)) {
			var eq = pair.IndexOf('=');
			if (eq <= 0)
				throw Fail("intent extras are key=value");
			var key = pair[..eq];
			var value = pair[(eq + 1)..];
			if (value.StartsWith('@'))
				intent.PutExtra(key, System.IO.File.ReadAllText(value[1..]));
			else if (int.TryParse(value, out var number))
				intent.PutExtra(key, number);
			else
				intent.PutExtra(key, value);
		}
		if (Activities.Resolve(intent) == null)
			throw Fail("no activity of the app takes " + args[0]);
		Activities.Start(intent, null, -1, null);
	}

	static void Touch(View view, float x, float y)
	{
		// A custom view gets a size and a first draw, as on screen, before it is touched.
		if (view.Width == 0) {
			var spec = View.MeasureSpec.MakeMeasureSpec(1000, MeasureSpecMode.AtMost);
			view.Measure(spec, spec);
			view.Layout(0, 0, view.MeasuredWidth > 0 ? view.MeasuredWidth : 1000, view.MeasuredHeight > 0 ? view.MeasuredHeight : 1000);
		}
		view.Draw(new Android.Graphics.Canvas(Android.Graphics.Bitmap.CreateBitmap(view.Width, view.Height, Android.Graphics.Bitmap.Config.Argb8888)));
		view.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down, x, y));
		view.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up, x, y));
	}

	/// <summary>Runs each scheduled job's service and waits until it calls JobFinished.</summary>
	void RunJobs()
	{
		var scheduler = (Android.App.Job.JobScheduler)Context.GetSystemService(Android.Content.Context.JobSchedulerService);
		var jobs = scheduler.AllPendingJobs;
		if (jobs.Count == 0)
			Emit("jobs: none scheduled");
		// Each pending job runs at once, one after another, whatever its constraints or delay.
		// JobScheduler on a device waits until those are met.
		foreach (var job in jobs) {
			Emit("job " + job.Id + ": " + job.Service.ClassName);
			var parameters = Main.Invoke(() => Android.App.Job.JobService.Start(job));
			if (!parameters.Finished.Wait(TimeSpan.FromMilliseconds(SettleTimeoutMillis * 6)))
				Emit("job " + job.Id + ": still running");
			else
				Emit("job " + job.Id + ": finished" + (parameters.Finished.Result ? " (wants reschedule)" : ""));
		}
	}
}
