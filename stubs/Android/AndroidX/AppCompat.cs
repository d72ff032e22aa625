// Stand-in of the Android platform: AndroidX.AppCompat activities, alert dialogs, toolbars and popup menus.
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidDevice;
using AndroidX.AppCompat.View.Menu;
using AView = Android.Views.View;

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
	{
		public AndroidX.AppCompat.Widget.Toolbar SupportToolbar { get; private set; }

		public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar)
		{
			SupportToolbar = toolbar;
			if (toolbar == null)
				return;
			toolbar.ActionBarOf = this;
			// The action bar shows the activity's label, as on Android.
			var label = (Attribute.GetCustomAttribute(GetType(), typeof(Android.App.ActivityAttribute)) as Android.App.ActivityAttribute)?.Label;
			toolbar.Title ??= label != null ? Device.Current.Resources.ResolveText(label, Resources.Locale) : ApplicationInfo.LoadLabel(PackageManager);
		}
	}

	public static class AppCompatDelegate
	{
		public const int ModeNightFollowSystem = -1;
		public const int ModeNightNo = 1;
		public const int ModeNightYes = 2;

		/// <summary>
		/// This stub only stores the value. AndroidX's setter applies the night mode to running
		/// activities, which can recreate them.
		/// </summary>
		public static int DefaultNightMode { get; set; } = ModeNightFollowSystem;
	}

	public class AppCompatDialog : Android.App.Dialog
	{
		public AppCompatDialog(Context context) : base(context) { }
	}

	public class AppCompatDialogFragment : AndroidX.Fragment.App.DialogFragment
	{
		public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState) => new AppCompatDialog(RequireContext());
	}

	public class AlertDialog : AppCompatDialog
	{
		internal sealed class Choice
		{
			public string Text;
			public EventHandler<DialogClickEventArgs> Handler;
			public IDialogInterfaceOnClickListener Listener;
			public Android.Widget.Button View;
		}

		// Positive (-1), negative (-2) and neutral (-3) buttons.
		internal readonly Dictionary<int, Choice> Buttons = new();
		internal string[] Items;
		internal EventHandler<DialogClickEventArgs> ItemsHandler;
		internal AView View;

		protected AlertDialog(Context context) : base(context) { }

		internal string Message { get; set; }

		public void SetMessage(string message) => Message = message;

		public Android.Widget.Button GetButton(int whichButton) => Buttons.TryGetValue(whichButton, out var c) ? c.View : null;

		public override void Show()
		{
			if (View != null && View.Parent == null)
				SetContentView(View);
			base.Show();
		}

		/// <summary>The device pressing a button: its listener runs, then the dialog closes.</summary>
		internal void Press(int which)
		{
			if (!Buttons.TryGetValue(which, out var c))
				throw new InvalidOperationException("the dialog has no such button");
			if (c.View.PerformClick())
				return;
			Invoke(c.Handler, c.Listener, which);
			Dismiss();
		}

		internal void PressItem(int which)
		{
			if (Items == null || which < 0 || which >= Items.Length)
				throw new InvalidOperationException("the dialog has no item " + which);
			ItemsHandler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

		void Invoke(EventHandler<DialogClickEventArgs> handler, IDialogInterfaceOnClickListener listener, int which)
		{
			handler?.Invoke(this, new DialogClickEventArgs(which));
			listener?.OnClick(this, which);
		}

		public class Builder : Java.Lang.Object
		{
			readonly Context context;
			string title, message;
			AView view;
			string[] items;
			EventHandler<DialogClickEventArgs> itemsHandler;
			bool cancelable = true;
			readonly Dictionary<int, Choice> buttons = new();

			public Builder(Context context) { this.context = context; }
			/// <summary>
			/// The theme resource id is ignored in this stub. AndroidX applies that theme to the
			/// dialog it builds.
			/// </summary>
			public Builder(Context context, int themeResId) : this(context) { }

			public Context Context => context;

			public Builder SetTitle(string title) { this.title = title; return this; }
			public Builder SetTitle(int titleId) { title = context.GetString(titleId); return this; }
			public Builder SetMessage(string message) { this.message = message; return this; }
			public Builder SetMessage(int messageId) { message = context.GetString(messageId); return this; }
			public Builder SetView(AView view) { this.view = view; return this; }
			public Builder SetView(int layoutResId) { view = LayoutInflater.From(context).Inflate(layoutResId, null); return this; }
			public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }

			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				this.items = items;
				itemsHandler = handler;
				return this;
			}

			Builder Button(int which, string text, EventHandler<DialogClickEventArgs> handler, IDialogInterfaceOnClickListener listener)
			{
				buttons[which] = new Choice { Text = text, Handler = handler, Listener = listener };
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-1, text, handler, null);
			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-1, context.GetString(textId), handler, null);
			public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) => Button(-1, text, null, listener);
			public Builder SetPositiveButton(int textId, IDialogInterfaceOnClickListener listener) => Button(-1, context.GetString(textId), null, listener);
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-2, text, handler, null);
			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-2, context.GetString(textId), handler, null);
			public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) => Button(-2, text, null, listener);
			public Builder SetNegativeButton(int textId, IDialogInterfaceOnClickListener listener) => Button(-2, context.GetString(textId), null, listener);
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-3, text, handler, null);
			public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-3, context.GetString(textId), handler, null);
			public Builder SetNeutralButton(string text, IDialogInterfaceOnClickListener listener) => Button(-3, text, null, listener);
			public Builder SetNeutralButton(int textId, IDialogInterfaceOnClickListener listener) => Button(-3, context.GetString(textId), null, listener);

			public AlertDialog Create()
			{
				var dialog = new AlertDialog(context) { Message = message, Items = items, ItemsHandler = itemsHandler, View = view };
				dialog.Title = title;
				dialog.SetCancelable(cancelable);
				foreach (var (which, c) in buttons)
					dialog.Buttons[which] = new Choice { Text = c.Text, Handler = c.Handler, Listener = c.Listener, View = new Android.Widget.Button(context) { Text = c.Text } };
				return dialog;
			}

			public AlertDialog Show()
			{
				var dialog = Create();
				dialog.Show();
				return dialog;
			}
		}
	}
}

namespace AndroidX.AppCompat.Widget
{
	public class Toolbar : ViewGroup
	{
		MenuBuilder menu;
		readonly Dictionary<int, AView> actionViews = new();

		public Toolbar(Context context) : base(context) { }

		public string Title { get; set; }
		public string Subtitle { get; set; }
		public IMenu Menu => menu ??= new MenuBuilder(Context);
		internal MenuBuilder MenuImpl => (MenuBuilder)Menu;
		internal int NavigationIconRes { get; private set; }
		internal App.AppCompatActivity ActionBarOf { get; set; }

		public event EventHandler<NavigationClickEventArgs> NavigationClick;
		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

		internal bool HasNavigation => NavigationClick != null || NavigationIconRes != 0;

		public void InflateMenu(int resId) => new MenuInflater(Context).Inflate(resId, Menu);

		public void SetNavigationIcon(int resId) => NavigationIconRes = resId;

		/// <summary>Menu items shown as actions have views with the items' ids, as on Android.</summary>
		public override AView FindViewById(int id)
		{
			if (base.FindViewById(id) is AView v)
				return v;
			if (menu?.FindItem(id) is MenuItemImpl { IsVisible: true } item && item.ShowAsAction is string s && !s.Contains("never")) {
				if (!actionViews.TryGetValue(id, out var view)) {
					actionViews[id] = view = new AView(Context) { Id = id };
					view.Parent = this;
				}
				return view;
			}
			return null;
		}

		internal void PerformNavigationClick()
		{
			if (NavigationClick != null)
				NavigationClick(this, new NavigationClickEventArgs());
			else
				ActionBarOf?.OnBackPressed();
		}

		internal bool PerformMenuItemClick(IMenuItem item)
		{
			var e = new MenuItemClickEventArgs(true, item);
			if (MenuItemClick != null) {
				MenuItemClick(this, e);
				return e.Handled;
			}
			return false;
		}

		public class NavigationClickEventArgs : EventArgs { }

		public class MenuItemClickEventArgs(bool handled, IMenuItem item) : EventArgs
		{
			public bool Handled { get; set; } = handled;
			public IMenuItem Item { get; } = item;
		}
	}

	public class PopupMenu : Java.Lang.Object
	{
		public PopupMenu(Context context, AView anchor)
		{
			Context = context;
			Anchor = anchor;
			Menu = new MenuBuilder(context);
		}

		internal Context Context { get; }
		internal AView Anchor { get; }
		public IMenu Menu { get; }
		public MenuInflater MenuInflater => new(Context);
		// The sub-menu the device opened inside this popup.
		internal ISubMenu OpenSubMenu { get; set; }

		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
		public event EventHandler<DismissEventArgs> DismissEvent;

		public void Inflate(int menuRes) => MenuInflater.Inflate(menuRes, Menu);

		/// <summary>
		/// Showing only records the popup in Device.Current.Popups, and nothing is drawn at the
		/// anchor. On Android a popup window opens next to the anchor view.
		/// </summary>
		public void Show()
		{
			if (!Device.Current.Popups.Contains(this))
				Device.Current.Popups.Add(this);
		}

		public void Dismiss()
		{
			if (Device.Current.Popups.Remove(this))
				DismissEvent?.Invoke(this, new DismissEventArgs(this));
		}

		/// <summary>The device choosing an item: a sub-menu opens, any other item is reported and the popup closes.</summary>
		internal void Choose(IMenuItem item)
		{
			if (item.HasSubMenu) {
				OpenSubMenu = item.SubMenu;
				return;
			}
			Dismiss();
			MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));
		}

		public class MenuItemClickEventArgs(bool handled, IMenuItem item) : EventArgs
		{
			public bool Handled { get; set; } = handled;
			public IMenuItem Item { get; } = item;
		}

		public class DismissEventArgs(PopupMenu menu) : EventArgs
		{
			public PopupMenu Menu { get; } = menu;
		}
	}
}
