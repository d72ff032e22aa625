// Text device: builds stand-in views from layout XML and menus from menu XML.
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.View.Menu;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;
using static AndroidDevice.ResourceTable;

namespace AndroidDevice;

internal static class Inflater
{
	// Java packages of the view classes layouts name in full, and the namespaces of their stand-ins.
	static readonly Dictionary<string, string> Packages = new() {
		["android.widget"] = "Android.Widget",
		["android.view"] = "Android.Views",
		["androidx.appcompat.widget"] = "AndroidX.AppCompat.Widget",
		["androidx.recyclerview.widget"] = "AndroidX.RecyclerView.Widget",
		["androidx.fragment.app"] = "AndroidX.Fragment.App",
		["androidx.core.widget"] = "AndroidX.Core.Widget",
		["androidx.cardview.widget"] = "AndroidX.CardView.Widget",
		["androidx.constraintlayout.widget"] = "AndroidX.ConstraintLayout.Widget",
		["androidx.coordinatorlayout.widget"] = "AndroidX.CoordinatorLayout.Widget",
		["androidx.viewpager2.widget"] = "AndroidX.ViewPager2.Widget",
		["com.google.android.material.textfield"] = "Google.Android.Material.TextField",
		["com.google.android.material.button"] = "Google.Android.Material.Button",
		["com.google.android.material.floatingactionbutton"] = "Google.Android.Material.FloatingActionButton",
		["com.google.android.material.bottomnavigation"] = "Google.Android.Material.BottomNavigation",
		["com.google.android.material.appbar"] = "Google.Android.Material.AppBar",
		["com.google.android.material.card"] = "Google.Android.Material.Card",
		["com.google.android.material.textview"] = "Google.Android.Material.TextView",
		["com.google.android.material.tabs"] = "Google.Android.Material.Tabs",
		["com.google.android.material.slider"] = "Google.Android.Material.Slider",
		["com.google.android.material.divider"] = "Google.Android.Material.Divider",
		["com.google.android.material.materialswitch"] = "Google.Android.Material.MaterialSwitch",
		["com.google.android.material.switchmaterial"] = "Google.Android.Material.SwitchMaterial",
	};

	static ResourceTable Table => Device.Current.Resources;

	public static View Inflate(Context context, int resource, ViewGroup root, bool attachToRoot)
	{
		var fragments = new List<(FrameLayout Container, string Class, string Tag)>();
		var e = Table.GetXml(resource).Root;
		View result;
		if (e.Name.LocalName == "merge") {
			// Only a null root is checked here; Android's LayoutInflater also throws for a merge
			// root when attachToRoot is false, and throws InflateException rather than
			// InvalidOperationException.
			if (root == null)
				throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
			Children(e, context, root, fragments);
			result = root;
		}
		else {
			var view = Build(e, context, root, fragments);
			var lp = Params(e, root);
			if (root != null && attachToRoot) {
				root.AddView(view, lp);
				result = root;
			}
			else {
				// With no root the view still gets MarginLayoutParams built from the XML width and
				// height, whereas Android's LayoutInflater leaves a root-less view's layout params
				// unset.
				view.LayoutParameters = root != null ? root.ConvertLayoutParams(lp) : lp;
				result = view;
			}
		}
		// Fragments named in the layout join the activity once their containers are in place.
		foreach (var (container, cls, tag) in fragments)
			if (context is AndroidX.Fragment.App.FragmentActivity fa) {
				var type = FindAppType(cls) ?? throw new InvalidOperationException("no fragment class " + cls);
				fa.SupportFragmentManager.AddFromLayout(container, (AndroidX.Fragment.App.Fragment)Activator.CreateInstance(type, true), tag);
			}
		return result;
	}

	static ViewGroup.LayoutParams Params(XElement e, ViewGroup parent)
	{
		int Size(string name) => (string)e.Attribute(AndroidNs + name) switch {
			"match_parent" or "fill_parent" => ViewGroup.LayoutParams.MatchParent,
			"wrap_content" or null => ViewGroup.LayoutParams.WrapContent,
			var v => Table.Dimension(v, Device.Current.Density),
		};
		var lp = new ViewGroup.MarginLayoutParams(Size("layout_width"), Size("layout_height"));
		if (parent == null)
			return lp;
		// Only width, height and, inside a LinearLayout, layout_weight are read; margins, gravity
		// and other layout_ attributes are ignored, unlike Android.
		var converted = parent.ConvertLayoutParams(lp);
		if (converted is LinearLayout.LayoutParams ll && float.TryParse((string)e.Attribute(AndroidNs + "layout_weight"), System.Globalization.CultureInfo.InvariantCulture, out var weight))
			ll.Weight = weight;
		return converted;
	}

	static void Children(XElement e, Context context, ViewGroup parent, List<(FrameLayout, string, string)> fragments)
	{
		foreach (var child in e.Elements()) {
			var name = child.Name.LocalName;
			// These elements are skipped, whereas Android's LayoutInflater gives focus to the
			// parent for requestFocus and sets a keyed tag on it for tag.
			if (name is "requestFocus" or "tag")
				continue;
			if (name == "include") {
				var included = Table.GetXml(Table.ResolveReference((string)child.Attribute("layout"))).Root;
				if (included.Name.LocalName == "merge") {
					Children(included, context, parent, fragments);
					continue;
				}
				var view = Build(included, context, parent, fragments);
				if (child.Attribute(AndroidNs + "id") is XAttribute id)
					view.Id = Table.ResolveReference(id.Value);
				if (child.Attribute(AndroidNs + "visibility") is XAttribute visibility)
					view.Visibility = Visibility(visibility.Value);
				parent.AddView(view, Params(child.Attribute(AndroidNs + "layout_width") != null ? child : included, parent));
				continue;
			}
			parent.AddView(Build(child, context, parent, fragments), Params(child, parent));
		}
	}

	static View Build(XElement e, Context context, ViewGroup parent, List<(FrameLayout, string, string)> fragments)
	{
		var name = e.Name.LocalName;
		if (name == "view")
			name = (string)e.Attribute("class");
		View view;
		if (name is "fragment" or "androidx.fragment.app.FragmentContainerView") {
			var container = new AndroidX.Fragment.App.FragmentContainerView(context);
			var cls = (string)e.Attribute(AndroidNs + "name") ?? (string)e.Attribute("class");
			if (cls != null)
				fragments.Add((container, cls, (string)e.Attribute(AndroidNs + "tag")));
			view = container;
		}
		else {
			// A tag naming no known class becomes a plain ViewGroup or View instead of failing
			// with InflateException as on Android.
			var type = ViewType(name) ?? (e.HasElements ? typeof(ViewGroup) : typeof(View));
			view = Construct(type, context);
		}
		Apply(view, e, context);
		if (view is ViewGroup group)
			Children(e, context, group, fragments);
		return view;
	}

	static View Construct(Type type, Context context)
	{
		// The first constructor taking a Context is called with null for all later parameters, so
		// no AttributeSet reaches the view, unlike Android's (Context, AttributeSet) call.
		foreach (var ctor in type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(c => c.GetParameters().Length)) {
			var ps = ctor.GetParameters();
			if (ps.Length >= 1 && ps[0].ParameterType == typeof(Context) && ps.Skip(1).All(p => !p.ParameterType.IsValueType))
				return (View)ctor.Invoke(ps.Select((p, i) => i == 0 ? context : null).ToArray());
		}
		throw new InvalidOperationException(type.FullName + " has no (Context) constructor");
	}

	static Type ViewType(string name)
	{
		var stand = typeof(View).Assembly;
		int dot = name.LastIndexOf('.');
		if (dot < 0)
			return stand.GetType("Android.Widget." + name) ?? stand.GetType("Android.Views." + name) ?? stand.GetType("Android.Webkit." + name);
		if (Packages.TryGetValue(name[..dot], out var ns))
			return stand.GetType(ns + "." + name[(dot + 1)..]);
		return FindAppType(name);
	}

	/// <summary>An app class named in XML by its .NET name (any letter case).</summary>
	public static Type FindAppType(string name)
	{
		var types = Device.Current.AppAssembly.GetTypes();
		return types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
			?? types.FirstOrDefault(t => t.Name == name[(name.LastIndexOf('.') + 1)..]);
	}

	static ViewStates Visibility(string value) => value switch {
		"gone" => ViewStates.Gone,
		"invisible" => ViewStates.Invisible,
		_ => ViewStates.Visible,
	};

	static void Apply(View view, XElement e, Context context)
	{
		string Text(string v) => Table.ResolveText(v, null);
		// Only the attributes matched below take effect and all others are ignored, whereas on
		// Android each view reads its whole attribute set.
		foreach (var a in e.Attributes()) {
			var v = a.Value;
			bool android = a.Name.Namespace == AndroidNs, app = a.Name.Namespace == AppNs;
			switch ((android ? "android:" : app ? "app:" : "") + a.Name.LocalName) {
				case "android:id":
					view.Id = Table.ResolveReference(v);
					break;
				case "android:visibility":
					view.Visibility = Visibility(v);
					break;
				case "android:enabled":
					view.Enabled = v != "false";
					break;
				case "android:tag":
					view.Tag = v;
					break;
				case "android:text" when view is TextView tv:
					tv.Text = Text(v);
					break;
				case "android:hint" when view is TextInputLayout til:
					til.Hint = Text(v);
					break;
				case "android:hint" when view is TextView tv:
					tv.Hint = Text(v);
					break;
				case "android:checked" when view is CompoundButton cb:
					cb.Checked = v == "true";
					break;
				case "android:checked" when view is MaterialButton mb:
					mb.Checked = v == "true";
					break;
				case "android:orientation" when view is LinearLayout ll:
					ll.Orientation = v == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
					break;
				case "android:src" or "app:srcCompat" when view is ImageView iv:
					iv.SetImageResource(Table.ResolveReference(v));
					break;
				case "app:title" or "android:title" when view is AndroidX.AppCompat.Widget.Toolbar tb:
					tb.Title = Text(v);
					break;
				case "app:subtitle" or "android:subtitle" when view is AndroidX.AppCompat.Widget.Toolbar tb:
					tb.Subtitle = Text(v);
					break;
				case "app:menu" when view is AndroidX.AppCompat.Widget.Toolbar tb:
					tb.InflateMenu(Table.ResolveReference(v));
					break;
				case "app:menu" when view is Google.Android.Material.BottomNavigation.BottomNavigationView bn:
					bn.InflateMenu(Table.ResolveReference(v));
					break;
				case "app:endIconMode" when view is TextInputLayout til:
					til.EndIconMode = v switch {
						"password_toggle" => TextInputLayout.EndIconPasswordToggle,
						"clear_text" => TextInputLayout.EndIconClearText,
						"dropdown_menu" => TextInputLayout.EndIconDropdownMenu,
						"custom" => TextInputLayout.EndIconCustom,
						_ => TextInputLayout.EndIconNone,
					};
					break;
				case "app:placeholderText" when view is TextInputLayout til:
					til.PlaceholderText = Text(v);
					break;
				case "app:singleSelection" when view is MaterialButtonToggleGroup group:
					group.SingleSelection = v == "true";
					break;
				case "app:selectionRequired" when view is MaterialButtonToggleGroup group:
					group.SelectionRequired = v == "true";
					break;
				case "app:checkedButton" when view is MaterialButtonToggleGroup group:
					group.InitialCheck = Table.ResolveReference(v);
					break;
			}
		}
	}

	public static void InflateMenu(Context context, int menuRes, IMenu menu)
	{
		var root = Table.GetXml(menuRes).Root;
		Items(root, menu, 0);
	}

	static void Items(XElement parent, IMenu menu, int groupId)
	{
		string Attr(XElement e, string name) => (string)e.Attribute(AndroidNs + name) ?? (string)e.Attribute(AppNs + name);
		foreach (var e in parent.Elements()) {
			if (e.Name.LocalName == "group") {
				var gid = Table.ResolveReference(Attr(e, "id"));
				Items(e, menu, gid);
				var behavior = Attr(e, "checkableBehavior");
				if (behavior is "single" or "all")
					menu.SetGroupCheckable(gid, true, behavior == "single");
				if (Attr(e, "visible") == "false")
					menu.SetGroupVisible(gid, false);
				continue;
			}
			if (e.Name.LocalName != "item")
				continue;
			var id = Table.ResolveReference(Attr(e, "id"));
			// android:menuCategory is not read, so orderInCategory alone sets the order, unlike
			// Android's MenuInflater.
			int.TryParse(Attr(e, "orderInCategory"), out var order);
			var title = Table.ResolveText(Attr(e, "title"), null) ?? "";
			IMenuItem item;
			if (e.Element("menu") is XElement sub) {
				var subMenu = menu.AddSubMenu(groupId, id, order, title);
				Items(sub, subMenu, 0);
				item = subMenu.Item;
			}
			else
				item = menu.Add(groupId, id, order, title);
			if (Attr(e, "icon") is string icon)
				item.SetIcon(Table.ResolveReference(icon));
			if (Attr(e, "checkable") == "true")
				item.SetCheckable(true);
			if (Attr(e, "checked") == "true")
				item.SetChecked(true);
			if (Attr(e, "visible") == "false")
				item.SetVisible(false);
			if (Attr(e, "enabled") == "false")
				item.SetEnabled(false);
			if (item is MenuItemImpl impl)
				impl.ShowAsAction = Attr(e, "showAsAction");
		}
	}
}
