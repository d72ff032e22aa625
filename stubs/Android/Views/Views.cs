// Stand-in of the Android platform: Android.Views inflaters, windows, menus, themed contexts and input events.
using Android.Content;
using Android.Content.Res;
using Android.Widget;
using AndroidDevice;

namespace Android.Views
{
	public class ContextThemeWrapper : ContextWrapper
	{
		Resources.Theme theme;

		public ContextThemeWrapper(Context @base, int themeResId) : base(@base) { ThemeResId = themeResId; }

		internal int ThemeResId { get; private set; }
		public override Resources.Theme Theme => theme ??= new Resources.Theme { Id = ThemeResId };
		public override void SetTheme(int resid)
		{
			ThemeResId = resid;
			theme = null;
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		LayoutInflater(Context context) { Context = context; }

		public Context Context { get; }

		public static LayoutInflater From(Context context) => new(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot) => Inflater.Inflate(Context, resource, root, attachToRoot);
	}

	public class MenuInflater : Java.Lang.Object
	{
		public MenuInflater(Context context) { Context = context; }

		public Context Context { get; }

		public void Inflate(int menuRes, IMenu menu) => Inflater.InflateMenu(Context, menuRes, menu);
	}

	public sealed class Window : Java.Lang.Object
	{
		internal Window(Context context)
		{
			var decor = new FrameLayout(context);
			Content = new FrameLayout(context) { Id = Device.Current.Resources.GetId("id", "android:content") };
			decor.AddView(Content, new ViewGroup.LayoutParams(-1, -1));
			DecorView = decor;
		}

		public View DecorView { get; }
		internal FrameLayout Content { get; }

		/// <summary>
		/// Ignored here; on Android it decides whether the window's content is inset for the system
		/// bars.
		/// </summary>
		public void SetDecorFitsSystemWindows(bool decorFitsSystemWindows) { }
	}

	public interface IMenu
	{
		IMenuItem Add(int groupId, int itemId, int order, int titleRes);
		IMenuItem Add(int groupId, int itemId, int order, string title);
		IMenuItem Add(string title);
		ISubMenu AddSubMenu(int groupId, int itemId, int order, string title);
		IMenuItem FindItem(int id);
		IMenuItem GetItem(int index);
		int Size();
		bool HasVisibleItems { get; }
		void SetGroupCheckable(int group, bool checkable, bool exclusive);
		void SetGroupVisible(int group, bool visible);
		void RemoveItem(int id);
		void Clear();
	}

	public interface ISubMenu : IMenu
	{
		IMenuItem Item { get; }
	}

	public interface IMenuItem
	{
		int ItemId { get; }
		int GroupId { get; }
		int Order { get; }
		Java.Lang.ICharSequence TitleFormatted { get; }
		IMenuItem SetTitle(string title);
		IMenuItem SetTitle(int title);
		IMenuItem SetIcon(int iconRes);
		IMenuItem SetChecked(bool @checked);
		IMenuItem SetCheckable(bool checkable);
		IMenuItem SetVisible(bool visible);
		IMenuItem SetEnabled(bool enabled);
		bool IsChecked { get; }
		bool IsCheckable { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		bool HasSubMenu { get; }
		ISubMenu SubMenu { get; }
	}

	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float x, y;

		/// <summary>
		/// Each event carries a single pointer, so ActionMasked equals Action; Android events can
		/// carry several pointers and pointer-index bits in Action.
		/// </summary>
		internal MotionEvent(MotionEventActions action, float x, float y)
		{
			Action = action;
			this.x = x;
			this.y = y;
		}

		public MotionEventActions Action { get; }
		public MotionEventActions ActionMasked => Action;
		public float GetX() => x;
		public float GetY() => y;
	}

	public enum Keycode { Back = 4, Enter = 66, Del = 67, NumpadEnter = 160 }

	public enum KeyEventActions { Down = 0, Up = 1 }

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code)
		{
			Action = action;
			KeyCode = code;
		}

		public KeyEventActions Action { get; }
		public Keycode KeyCode { get; }
	}
}

namespace Android.Views.InputMethods
{
	public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }
}
