// Stand-in of the Android platform: Material components widgets (dialog builder, text fields, buttons, navigation, app bar, date picker, cards, sheets, snackbar, tabs).
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidDevice;
using AButton = Android.Widget.Button;
using ATextView = Android.Widget.TextView;

namespace Google.Android.Material.Dialog
{
	public class MaterialAlertDialogBuilder : AndroidX.AppCompat.App.AlertDialog.Builder
	{
		public MaterialAlertDialogBuilder(Context context) : base(context) { }
		public MaterialAlertDialogBuilder(Context context, int overrideThemeResId) : base(context, overrideThemeResId) { }
	}
}

namespace Google.Android.Material.TextField
{
	public class TextInputLayout : LinearLayout
	{
		public const int EndIconCustom = -1;
		public const int EndIconNone = 0;
		public const int EndIconPasswordToggle = 1;
		public const int EndIconClearText = 2;
		public const int EndIconDropdownMenu = 3;

		// The edit text sits in an inner frame, as in the real layout.
		readonly FrameLayout inputFrame;
		View.IOnClickListener endIconListener;

		public TextInputLayout(Context context) : base(context)
		{
			Orientation = Orientation.Vertical;
			inputFrame = new FrameLayout(context);
			base.AddView(inputFrame, -1, new LayoutParams(-1, -2));
		}

		public string Hint { get; set; }
		public string PlaceholderText { get; set; }
		public string Error { get; set; }
		public string HelperText { get; set; }
		public int EndIconMode { get; set; } = EndIconNone;
		public bool EndIconVisible { get; set; } = true;
		internal ColorStateList StartIconTint { get; private set; }
		internal bool HasEndIconListener => endIconListener != null;
		public EditText EditText { get; private set; }

		public override void AddView(View child, int index, ViewGroup.LayoutParams @params)
		{
			if (child is EditText edit) {
				EditText = edit;
				inputFrame.AddView(child, index, @params);
			}
			else
				base.AddView(child, index, @params);
		}

		public void SetEndIconOnClickListener(View.IOnClickListener listener) => endIconListener = listener;

		public void SetStartIconTintList(ColorStateList startIconTintList) => StartIconTint = startIconTintList;

		/// <summary>The device tapping the end icon: the listener set, else what the mode does.</summary>
		internal void PerformEndIconClick()
		{
			if (endIconListener != null)
				endIconListener.OnClick(this);
			else if (EndIconMode == EndIconClearText && EditText != null)
				EditText.Text = "";
		}
	}

	public class TextInputEditText : EditText
	{
		public TextInputEditText(Context context) : base(context) { }
	}

	public class MaterialAutoCompleteTextView : AutoCompleteTextView
	{
		public MaterialAutoCompleteTextView(Context context) : base(context) { }

		public void SetSimpleItems(string[] simpleItems)
		{
			var adapter = new ArrayAdapter<string>(Context, 0, simpleItems);
			adapter.ItemViewFactory = c => new Google.Android.Material.TextView.MaterialTextView(c);
			Adapter = adapter;
		}
	}
}

namespace Google.Android.Material.TextView
{
	public class MaterialTextView : ATextView
	{
		public MaterialTextView(Context context) : base(context) { }
	}
}

namespace Google.Android.Material.Button
{
	public class MaterialButton : AButton
	{
		public const int IconGravityStart = 1;
		public const int IconGravityTextStart = 2;
		public const int IconGravityEnd = 3;
		public const int IconGravityTextEnd = 4;
		public const int IconGravityTop = 16;

		bool isChecked;

		public MaterialButton(Context context) : base(context) { }

		Drawable icon;
		public Drawable Icon { get => icon; set { icon = value; IconResource = (value as ResourceDrawable)?.Id ?? 0; } }
		public int IconSize { get; set; }
		public int IconPadding { get; set; }
		public int IconGravity { get; set; }
		public ColorStateList IconTint { get; set; }
		public int InsetTop { get; set; }
		public int InsetBottom { get; set; }
		public int StrokeWidth { get; set; }
		public ColorStateList StrokeColor { get; set; }
		public bool Checkable { get; set; }
		internal int IconResource { get; private set; }

		public bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(this, value));
				(Parent as MaterialButtonToggleGroup)?.ButtonChanged(this, value);
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public void Toggle()
		{
			if (Parent is MaterialButtonToggleGroup group)
				group.ToggleFromButton(this);
			else if (Checkable)
				Checked = !Checked;
		}

		public override bool PerformClick()
		{
			if (Checkable || Parent is MaterialButtonToggleGroup)
				Toggle();
			return base.PerformClick();
		}

		public void SetIconResource(int iconResourceId)
		{
			IconResource = iconResourceId;
			Icon = iconResourceId == 0 ? null : new ResourceDrawable(iconResourceId);
		}

		public void SetIconTintResource(int iconTintResourceId) => IconTint = ColorStateList.ValueOf(Context.Resources.GetColor(iconTintResourceId, Context.Theme));

		public class CheckedChangeEventArgs(MaterialButton p0, bool p1) : EventArgs
		{
			public MaterialButton P0 { get; } = p0;
			public bool P1 { get; } = p1;
		}
	}

	public class MaterialButtonToggleGroup : LinearLayout
	{
		public MaterialButtonToggleGroup(Context context) : base(context) { }

		public bool SingleSelection { get; set; }
		public bool SelectionRequired { get; set; }
		internal int InitialCheck { get; set; }

		public int CheckedButtonId => Buttons.FirstOrDefault(b => b.Checked)?.Id ?? -1;
		public IList<int> CheckedButtonIds => Buttons.Where(b => b.Checked).Select(b => b.Id).ToList();
		IEnumerable<MaterialButton> Buttons => Children.OfType<MaterialButton>();

		public event EventHandler<ButtonCheckedEventArgs> ButtonChecked;

		public override void AddView(View child, int index, ViewGroup.LayoutParams @params)
		{
			base.AddView(child, index, @params);
			if (child is MaterialButton b) {
				b.Checkable = true;
				if (b.Id == InitialCheck && InitialCheck != 0)
					b.Checked = true;
			}
		}

		public void Check(int id)
		{
			if (FindViewById(id) is MaterialButton b)
				b.Checked = true;
		}

		public void Uncheck(int id)
		{
			if (FindViewById(id) is MaterialButton b)
				b.Checked = false;
		}

		public void ClearChecked()
		{
			foreach (var b in Buttons.ToList())
				b.Checked = false;
		}

		internal void ToggleFromButton(MaterialButton button)
		{
			if (button.Checked && SelectionRequired && CheckedButtonIds.Count == 1)
				return;
			button.Checked = !button.Checked;
		}

		// A single-selection group keeps one button checked.
		internal void ButtonChanged(MaterialButton button, bool isChecked)
		{
			if (isChecked && SingleSelection)
				foreach (var other in Buttons.Where(b => b != button && b.Checked).ToList())
					other.Checked = false;
			ButtonChecked?.Invoke(this, new ButtonCheckedEventArgs(this, button.Id, isChecked));
		}

		public class ButtonCheckedEventArgs(MaterialButtonToggleGroup group, int checkedId, bool isChecked) : EventArgs
		{
			public MaterialButtonToggleGroup Group { get; } = group;
			public int CheckedId { get; } = checkedId;
			public bool IsChecked { get; } = isChecked;
		}
	}
}

namespace Google.Android.Material.FloatingActionButton
{
	public class FloatingActionButton : ImageButton
	{
		public FloatingActionButton(Context context) : base(context) { }
	}

	public class ExtendedFloatingActionButton : Google.Android.Material.Button.MaterialButton
	{
		public ExtendedFloatingActionButton(Context context) : base(context) { }
	}
}

namespace Google.Android.Material.Navigation
{
	public class NavigationBarView : FrameLayout
	{
		IMenu menu;
		int selected;

		public NavigationBarView(Context context) : base(context) { }

		public IMenu Menu => menu ??= new AndroidX.AppCompat.View.Menu.MenuBuilder(Context);

		public void InflateMenu(int resId)
		{
			new MenuInflater(Context).Inflate(resId, Menu);
			if (Menu.Size() > 0 && selected == 0)
				SelectSilently(Menu.GetItem(0));
		}

		/// <summary>Setting the id selects the item as a tap does: the listener decides.</summary>
		public int SelectedItemId
		{
			get => selected;
			set
			{
				var item = Menu.FindItem(value);
				if (item == null)
					return;
				if (value == selected && ItemReselected != null) {
					ItemReselected(this, new ItemReselectedEventArgs(item));
					return;
				}
				var e = new ItemSelectedEventArgs(true, item);
				ItemSelected?.Invoke(this, e);
				if (e.Handled)
					SelectSilently(item);
			}
		}

		void SelectSilently(IMenuItem item)
		{
			selected = item.ItemId;
			for (int i = 0; i < Menu.Size(); i++)
				Menu.GetItem(i).SetChecked(Menu.GetItem(i) == item);
		}

		public event EventHandler<ItemSelectedEventArgs> ItemSelected;
		public event EventHandler<ItemReselectedEventArgs> ItemReselected;

		public class ItemSelectedEventArgs(bool handled, IMenuItem item) : EventArgs
		{
			public bool Handled { get; set; } = handled;
			public IMenuItem Item { get; } = item;
		}

		public class ItemReselectedEventArgs(IMenuItem item) : EventArgs
		{
			public IMenuItem Item { get; } = item;
		}
	}
}

namespace Google.Android.Material.BottomNavigation
{
	public class BottomNavigationView : Google.Android.Material.Navigation.NavigationBarView
	{
		public BottomNavigationView(Context context) : base(context) { }
	}
}

namespace Google.Android.Material.AppBar
{
	public class MaterialToolbar : AndroidX.AppCompat.Widget.Toolbar
	{
		public MaterialToolbar(Context context) : base(context) { }
	}

	public class AppBarLayout : LinearLayout
	{
		public AppBarLayout(Context context) : base(context) { Orientation = Orientation.Vertical; }
	}
}

namespace Google.Android.Material.Card
{
	public class MaterialCardView : FrameLayout
	{
		public MaterialCardView(Context context) : base(context) { }

		public int StrokeWidth { get; set; }
		internal global::Android.Graphics.Color? CardBackgroundColor { get; private set; }
		public void SetCardBackgroundColor(global::Android.Graphics.Color color) => CardBackgroundColor = color;
	}
}

namespace Google.Android.Material.BottomSheet
{
	public class BottomSheetDialog : AndroidX.AppCompat.App.AppCompatDialog
	{
		public BottomSheetDialog(Context context) : base(context) { }
	}

	public class BottomSheetDialogFragment : AndroidX.AppCompat.App.AppCompatDialogFragment
	{
		public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState) => new BottomSheetDialog(RequireContext());
	}
}

namespace Google.Android.Material.Snackbar
{
	public class Snackbar : Java.Lang.Object
	{
		public const int LengthIndefinite = -2;
		public const int LengthShort = -1;
		public const int LengthLong = 0;

		readonly string text;
		string actionText;
		Action<View> action;

		Snackbar(string text) { this.text = text; }

		/// <summary>
		/// The view and duration are ignored; the real Snackbar.make uses the view to find a parent
		/// to attach to and the duration to decide when it hides.
		/// </summary>
		public static Snackbar Make(View view, string text, int duration) => new(text);
		public static Snackbar Make(View view, int resId, int duration) => new(view.Context.GetString(resId));

		public Snackbar SetAction(string text, Action<View> clickHandler)
		{
			actionText = text;
			action = clickHandler;
			return this;
		}

		public void Show()
		{
			Device.Current.Snackbar = action == null ? null : () => action(null);
			Device.Current.Emit("snackbar: " + text + (actionText != null ? " [" + actionText + "]" : ""));
		}
	}
}

namespace Google.Android.Material.Tabs
{
	public class TabLayout : FrameLayout
	{
		public TabLayout(Context context) : base(context) { }
	}
}

namespace Google.Android.Material.DatePicker
{
	public interface IMaterialPickerOnPositiveButtonClickListener
	{
		void OnPositiveButtonClick(Java.Lang.Object selection);
	}

	public class CalendarConstraints : Java.Lang.Object
	{
		internal int FirstDayOfWeek;

		public class Builder : Java.Lang.Object
		{
			int firstDayOfWeek;

			public Builder SetFirstDayOfWeek(int firstDayOfWeek)
			{
				this.firstDayOfWeek = firstDayOfWeek;
				return this;
			}

			public CalendarConstraints Build() => new() { FirstDayOfWeek = firstDayOfWeek };
		}
	}

	/// <summary>A date picker dialog: the device's "date" command confirms a day, its cancel button closes it.</summary>
	public class MaterialDatePicker : AndroidX.Fragment.App.DialogFragment
	{
		readonly List<IMaterialPickerOnPositiveButtonClickListener> positive = new();
		string title;

		MaterialDatePicker() { }

		public Java.Lang.Object Selection { get; private set; }
		internal string Title => title;

		/// <summary>
		/// The real picker keeps listeners in a set and returns false for one already added; here a
		/// duplicate is added again and true is always returned.
		/// </summary>
		public bool AddOnPositiveButtonClickListener(IMaterialPickerOnPositiveButtonClickListener listener)
		{
			positive.Add(listener);
			return true;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var root = new LinearLayout(inflater.Context) { Orientation = Orientation.Vertical };
			var cancel = new AButton(inflater.Context) {
				Id = Device.Current.Resources.GetId("id", "cancel_button"),
				Text = Device.Current.Resources.ResolveText("@android:string/cancel", null),
			};
			cancel.Click += (s, e) => Dismiss();
			root.AddView(cancel);
			return root;
		}

		/// <summary>The device confirming a day (midnight UTC, as the picker reports it).</summary>
		internal void Confirm(DateTime day)
		{
			Selection = (long)(day.Date - DateTime.UnixEpoch).TotalMilliseconds;
			foreach (var l in positive.ToList())
				l.OnPositiveButtonClick(Selection);
			Dismiss();
		}

		public class Builder : Java.Lang.Object
		{
			readonly MaterialDatePicker picker = new();

			Builder() { }

			public static Builder DatePicker() => new();

			public Builder SetTitleText(int titleTextResId)
			{
				picker.title = Device.Current.Context.GetString(titleTextResId);
				return this;
			}

			public Builder SetTitleText(string titleText)
			{
				picker.title = titleText;
				return this;
			}

			public Builder SetSelection(Java.Lang.Object selection)
			{
				picker.Selection = selection;
				return this;
			}

			/// <summary>
			/// The constraints are dropped, so bounds and the first day of week set on them have no
			/// effect here, unlike the real picker.
			/// </summary>
			public Builder SetCalendarConstraints(CalendarConstraints bounds) => this;

			/// <summary>
			/// Every Build call returns the same picker instance, unlike the Material builder,
			/// which creates a new picker each time.
			/// </summary>
			public MaterialDatePicker Build() => picker;
		}
	}
}
