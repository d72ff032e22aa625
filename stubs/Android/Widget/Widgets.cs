// Stand-in of the Android platform: Android.Widget text views, buttons, images, layouts and toasts.
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using AndroidDevice;

namespace Android.Widget
{
	public enum Orientation { Horizontal = 0, Vertical = 1 }

	public enum ToastLength { Short = 0, Long = 1 }

	public class TextView : View
	{
		string text = "";

		public TextView(Context context) : base(context) { }

		public virtual string Text
		{
			get => text;
			set
			{
				var before = text.Length;
				text = value ?? "";
				errorSet = false;
				TextChanged?.Invoke(this, new TextChangedEventArgs(text, 0, before, text.Length));
				// As on the platform, an edit hides the field's error unless a listener set it again.
				if (!errorSet && this is EditText)
					error = null;
			}
		}

		public Java.Lang.ICharSequence TextFormatted
		{
			get => new Java.Lang.String(Text);
			set => Text = value?.ToString();
		}

		public virtual string Hint { get; set; }
		string error;
		bool errorSet;
		public virtual string Error { get => error; set { error = value; errorSet = true; } }
		public Typeface Typeface { get; set; }
		public IMovementMethod MovementMethod { get; set; }
		public InputTypes InputType { get; set; }
		public ITransformationMethod TransformationMethod { get; set; }

		public event EventHandler<TextChangedEventArgs> TextChanged;
		public event EventHandler<EditorActionEventArgs> EditorAction;

		public void SetText(int resid) => Text = Context.GetString(resid);

		internal Color? TextColor { get; private set; }
		public void SetTextColor(Color color) => TextColor = color;

		/// <summary>The device pressing the keyboard's action key in this field.</summary>
		internal bool PerformEditorAction(ImeAction action)
		{
			if (EditorAction == null)
				return false;
			var e = new EditorActionEventArgs(false, action, null);
			EditorAction(this, e);
			return e.Handled;
		}

		public class EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) : EventArgs
		{
			public bool Handled { get; set; } = handled;
			public ImeAction ActionId { get; } = actionId;
			public KeyEvent Event { get; } = e;
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
	}

	public class CompoundButton : Button
	{
		bool isChecked;

		public CompoundButton(Context context) : base(context) { }

		public virtual bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public void Toggle() => Checked = !Checked;

		/// <summary>
		/// Android's CompoundButton returns what the base click returns, which is false when no
		/// click listener ran; this stub always returns true.
		/// </summary>
		public override bool PerformClick()
		{
			Toggle();
			base.PerformClick();
			return true;
		}

		public class CheckedChangeEventArgs(bool isChecked) : EventArgs
		{
			public bool IsChecked { get; } = isChecked;
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
	}

	/// <summary>
	/// Android's RadioButton never unchecks itself on a click, because its toggle acts only while
	/// unchecked; here it inherits the plain toggle, so clicking a checked radio button unchecks
	/// it.
	/// </summary>
	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context) : base(context) { }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }

		internal int ImageResource { get; private set; }

		public void SetImageResource(int resId) => ImageResource = resId;
		public void SetImageDrawable(Android.Graphics.Drawables.Drawable drawable) => ImageResource = (drawable as ResourceDrawable)?.Id ?? 0;
		public void SetImageBitmap(Bitmap bm) => ImageResource = 0;
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }

		internal override ViewGroup.LayoutParams ConvertLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? new LayoutParams(p);

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
		}
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }

		public Orientation Orientation { get; set; }

		internal override ViewGroup.LayoutParams ConvertLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? new LayoutParams(p);

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { Weight = (source as LayoutParams)?.Weight ?? 0; }

			public float Weight { get; set; }
		}
	}

	public class GridLayout : ViewGroup
	{
		public GridLayout(Context context) : base(context) { }

		/// <summary>
		/// Start, size and weight are ignored, and every Spec is the same empty object, where
		/// Android builds a spec that places the child in those cells.
		/// </summary>
		public static Spec InvokeSpec(int start, int size, float weight) => new();

		internal override ViewGroup.LayoutParams ConvertLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? new LayoutParams(p);

		public class Spec : Java.Lang.Object
		{
			internal Spec() { }
		}

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }

			public Spec ColumnSpec { get; set; }
			public Spec RowSpec { get; set; }
		}
	}

	public class Toast : Java.Lang.Object
	{
		readonly string text;

		Toast(string text) { this.text = text; }

		/// <summary>
		/// Context and duration are ignored here, and Show passes the text to Device.Current.Emit,
		/// where Android would display it on screen.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) => new(text);
		public static Toast MakeText(Context context, int resId, ToastLength duration) => new(context.GetString(resId));
		public static Toast MakeText(Context context, Java.Lang.ICharSequence text, ToastLength duration) => new(text?.ToString());

		public void Show() => Device.Current.Emit("toast: " + text);
	}
}
