// Text device: the screen as text (top activity, toolbar and menu, visible views, lists, dialogs and menus on top).
using System.Text;
using Android.App;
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
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace AndroidDevice;

public sealed partial class Device
{
	/// <summary>The screen as text.</summary>
	public string Screen() => Main.Invoke(() => {
		var sb = new StringBuilder();
		var top = Activities.Top;
		if (top == null)
			sb.AppendLine("(no activity: the app is closed)");
		else {
			sb.AppendLine("activity: " + top.GetType().FullName);
			var toolbar = Find<Toolbar>(top.Window.DecorView);
			if (toolbar != null)
				sb.AppendLine("toolbar: " + Quote(toolbar.Title) + (toolbar.Subtitle != null ? " / " + Quote(toolbar.Subtitle) : "") + (toolbar.HasNavigation ? " [navigation]" : ""));
			var items = (toolbar?.MenuImpl.Items ?? []).Concat(top.OptionsMenu?.Items ?? []).Where(i => i.IsVisible).ToList();
			if (items.Count > 0)
				sb.AppendLine("menu: " + string.Join(" | ", items.Select(Item)));
			foreach (var c in top.Window.Content.Children)
				Tree(sb, c, 1);
		}
		foreach (var dialog in ShownDialogs)
			Dialog(sb, dialog);
		foreach (var popup in Popups.ToList()) {
			sb.AppendLine("popup menu:");
			foreach (var item in ((MenuBuilder)(popup.OpenSubMenu ?? popup.Menu)).Items.Where(i => i.IsVisible))
				sb.AppendLine("  " + Item(item));
		}
		if (Activities.PendingFile is FileRequest f)
			sb.AppendLine(f.Save ? $"save dialog: {Quote(f.Name)} ({f.Mime}), waiting for: file PATH|cancel" : $"file picker: {f.Mime}, waiting for: file PATH|cancel");
		return sb.ToString().TrimEnd();
	});

	static T Find<T>(View view) where T : View
	{
		if (view.Visibility != ViewStates.Visible)
			return null;
		if (view is T t)
			return t;
		if (view is ViewGroup g)
			foreach (var c in g.Children)
				if (Find<T>(c) is T found)
					return found;
		return null;
	}

	internal static string Quote(string s) => s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"") + "\"";

	string IdName(int id) => id == -1 || id == 0 ? null : Resources.NameOf(id);

	string Item(MenuItemImpl item)
	{
		var s = (IdName(item.ItemId) is string name && item.ItemId > 0x7f000000 ? name : item.ItemId.ToString()) + " " + Quote(item.Title);
		if (item.IsCheckable)
			s += item.IsChecked ? " [checked]" : " [unchecked]";
		if (!item.IsEnabled)
			s += " [disabled]";
		if (item.HasSubMenu)
			s += " >";
		return s;
	}

	// Containers without an id only arrange their children: their children are shown in their place.
	static bool Plain(View v) => v.Id == -1 && v is ViewGroup && !(v is AdapterView || v is Google.Android.Material.Card.MaterialCardView { CardBackgroundColor: not null } || v is RecyclerView || v is Toolbar || v is NavigationBarView
		|| v is TextInputLayout || v is MaterialButtonToggleGroup || v is PreferenceListView)
		&& (v.GetType().Namespace is "Android.Widget" or "Android.Views" || v.GetType().Name.EndsWith("Layout") || v.GetType().Name.EndsWith("ScrollView")
			|| v.GetType().Name.EndsWith("CardView") || v.GetType().Name == "FragmentContainerView");

	void Tree(StringBuilder sb, View v, int depth)
	{
		if (v.Visibility != ViewStates.Visible)
			return;
		if (Plain(v)) {
			foreach (var c in ((ViewGroup)v).Children)
				Tree(sb, c, depth);
			return;
		}
		sb.Append(new string(' ', depth * 2)).AppendLine(Line(v));
		switch (v) {
			case RecyclerView rv:
				for (int i = 0; i < rv.Holders.Count; i++) {
					sb.Append(new string(' ', (depth + 1) * 2)).AppendLine("[" + i + "]");
					if (rv.Holders[i] is RecyclerView.ViewHolder h)
						Tree(sb, h.ItemView, depth + 2);
				}
				return;
			case PreferenceListView pl:
				if (pl.Fragment.PreferenceScreen != null)
					Preferences(sb, pl.Fragment.PreferenceScreen, depth + 1);
				return;
			case Toolbar or NavigationBarView:
				return;
		}
		if (v is ViewGroup g)
			foreach (var c in g.Children)
				Tree(sb, c, depth + 1);
	}

	string Line(View v)
	{
		if (v is PreferenceListView list)
			return (IdName(v.Id) ?? "-") + " preferences (" + list.Fragment.GetType().Name + ")";
		var parts = new List<string> { IdName(v.Id) ?? "-", v.GetType().Name };
		switch (v) {
			case TextView tv:
				if (tv.Text.Length > 0 || v is EditText)
					parts.Add(Quote(tv.Text));
				if (tv.Hint != null)
					parts.Add("hint=" + Quote(tv.Hint));
				if (tv.Error != null)
					parts.Add("error=" + Quote(tv.Error));
				break;
			case TextInputLayout til:
				if (til.Hint != null)
					parts.Add("hint=" + Quote(til.Hint));
				if (til.Error != null)
					parts.Add("error=" + Quote(til.Error));
				if (til.HelperText != null)
					parts.Add("helper=" + Quote(til.HelperText));
				break;
			case Toolbar tb:
				parts.Add(Quote(tb.Title));
				break;
			case NavigationBarView nav:
				parts.Add("items: " + string.Join(" | ", ((MenuBuilder)nav.Menu).Items.Where(i => i.IsVisible)
					.Select(i => IdName(i.ItemId) + " " + Quote(i.Title) + (i.ItemId == nav.SelectedItemId ? " [selected]" : ""))));
				break;
			case RecyclerView rv:
				parts.Add("(" + rv.Holders.Count + " rows)");
				break;
			case Google.Android.Material.Card.MaterialCardView { CardBackgroundColor: { } card }:
				parts.Add("color=" + card);
				break;
			case ImageView iv when iv.ImageResource != 0:
				parts.Add("image=" + IdName(iv.ImageResource));
				break;
		}
		if (v is AutoCompleteTextView ac && ac.Adapter is IListAdapter a && a.Count > 0)
			parts.Add(a.Count <= 8 ? "choices: " + string.Join(" | ", Enumerable.Range(0, a.Count).Select(i => a.GetItem(i)?.ToString())) : "(" + a.Count + " choices)");
		if (v.BackgroundTintList != null)
			parts.Add("tint=" + new Android.Graphics.Color(v.BackgroundTintList.DefaultColor));
		if (v is MaterialButton mb) {
			if (mb.Text.Length == 0 && mb.IconResource != 0)
				parts.Add("icon=" + IdName(mb.IconResource));
			else if (mb.Icon is Android.Graphics.Drawables.BitmapDrawable bitmap)
				parts.Add("icon=bitmap " + bitmap.IntrinsicWidth + "x" + bitmap.IntrinsicHeight);
			if (mb.Checkable)
				parts.Add(mb.Checked ? "[checked]" : "[unchecked]");
		}
		if (v is CompoundButton cb)
			parts.Add(cb.Checked ? "[checked]" : "[unchecked]");
		if (!v.Enabled)
			parts.Add("[disabled]");
		return string.Join(" ", parts);
	}

	void Preferences(StringBuilder sb, PreferenceGroup group, int depth)
	{
		foreach (var p in group.Children.Where(p => p.Visible)) {
			var line = new StringBuilder(new string(' ', depth * 2));
			if (p is PreferenceCategory) {
				sb.Append(line).AppendLine("== " + p.Title + " ==");
				Preferences(sb, (PreferenceGroup)p, depth);
				continue;
			}
			line.Append("pref " + (p.Key ?? "-") + " " + Quote(p.Title));
			if (!string.IsNullOrEmpty(p.Summary))
				line.Append(" summary=" + Quote(p.Summary));
			if (p is ListPreference list)
				line.Append(" value=" + Quote(list.Value) + (list.Entry != null ? " (" + list.Entry + ")" : ""));
			if (p is TwoStatePreference two)
				line.Append(two.Checked ? " [on]" : " [off]");
			if (!p.Enabled)
				line.Append(" [disabled]");
			sb.AppendLine(line.ToString());
			if (p is PreferenceGroup g)
				Preferences(sb, g, depth + 1);
		}
	}

	void Dialog(StringBuilder sb, Dialog dialog)
	{
		if (dialog.Owner is MaterialDatePicker picker) {
			var selected = picker.Selection == null ? "none" : DateTime.UnixEpoch.AddMilliseconds((long)picker.Selection).ToString("yyyy-MM-dd");
			sb.AppendLine("date picker: " + Quote(picker.Title) + " selected=" + selected + ", waiting for: date YYYY-MM-DD");
		}
		else
			sb.AppendLine("dialog" + (dialog.Owner != null ? " (" + dialog.Owner.GetType().Name + ")" : "") + (dialog.Title != null ? ": " + Quote(dialog.Title) : ":"));
		if (dialog is AlertDialog alert && alert.Message != null)
			sb.AppendLine("  message: " + Quote(alert.Message));
		foreach (var c in ((ViewGroup)dialog.Window.Content).Children)
			Tree(sb, c, 1);
		if (dialog is AlertDialog a) {
			if (a.Items != null)
				sb.AppendLine("  items: " + string.Join(" | ", a.Items.Select((t, i) => i + " " + Quote(t))));
			var buttons = a.Buttons.OrderBy(b => b.Key).Reverse()
				.Where(b => b.Value.View.Visibility == ViewStates.Visible)
				.Select(b => (b.Key switch { -1 => "positive", -2 => "negative", _ => "neutral" }) + " " + Quote(b.Value.Text) + (b.Value.View.Enabled ? "" : " [disabled]"));
			if (buttons.Any())
				sb.AppendLine("  buttons: " + string.Join(" | ", buttons));
		}
		if (!dialog.Cancelable)
			sb.AppendLine("  (not cancelable)");
	}
}
