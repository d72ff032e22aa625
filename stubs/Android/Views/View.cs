// Stand-in of the Android platform: Android.Views View and ViewGroup as plain objects whose events the device raises.
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using AndroidDevice;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = int.MinValue }

	public interface IViewParent
	{
		IViewParent Parent { get; }
		void RequestDisallowInterceptTouchEvent(bool disallowIntercept);
	}

	public class View : Java.Lang.Object
	{
		EventHandler click;
		IOnClickListener clickListener;
		IOnApplyWindowInsetsListener insetsListener;

		public View(Context context) { Context = context; }

		public Context Context { get; }
		public virtual int Id { get; set; } = -1;
		public virtual ViewStates Visibility { get; set; }
		public virtual bool Enabled { get; set; } = true;
		public IViewParent Parent { get; internal set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public Java.Lang.Object Tag { get; set; }
		public ColorStateList BackgroundTintList { get; set; }
		internal Color? BackgroundColor { get; private set; }
		public bool IsFocused { get; private set; }
		public int PaddingLeft { get; private set; }
		public int PaddingTop { get; private set; }
		public int PaddingRight { get; private set; }
		public int PaddingBottom { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }

		public View RootView => Parent is View p ? p.RootView : this;
		/// <summary>
		/// Counts a visible view with no parent as shown; on Android a view must also be attached
		/// to a window, so a detached view is never shown.
		/// </summary>
		public bool IsShown => Visibility == ViewStates.Visible && (Parent is not View p || p.IsShown);

		// Xamarin's Click event takes the place of a listener set with SetOnClickListener.
		public event EventHandler Click
		{
			add { click += value; clickListener = null; }
			remove => click -= value;
		}

		public event EventHandler<LongClickEventArgs> LongClick;
		public event EventHandler<TouchEventArgs> Touch;

		internal bool HasClickHandler => click != null || clickListener != null;
		internal bool HasLongClickHandler => LongClick != null;

		public void SetOnClickListener(IOnClickListener l)
		{
			clickListener = l;
			click = null;
		}

		public virtual bool PerformClick()
		{
			if (clickListener != null)
				clickListener.OnClick(this);
			else if (click != null)
				click(this, EventArgs.Empty);
			else
				return false;
			return true;
		}

		public bool PerformLongClick()
		{
			if (LongClick == null)
				return false;
			var e = new LongClickEventArgs(true);
			LongClick(this, e);
			return e.Handled;
		}

		/// <summary>
		/// Calls the Touch handlers even when the view is disabled; Android passes the event to a
		/// touch listener only while the view is enabled.
		/// </summary>
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			if (Touch != null) {
				var args = new TouchEventArgs(true, e);
				Touch(this, args);
				if (args.Handled)
					return true;
			}
			return OnTouchEvent(e);
		}

		/// <summary>
		/// Always unhandled here; Android's View.onTouchEvent handles presses on clickable views
		/// and performs the click on release.
		/// </summary>
		public virtual bool OnTouchEvent(MotionEvent e) => false;

		public void SetBackgroundColor(Color color) => BackgroundColor = color;

		public void SetPadding(int left, int top, int right, int bottom)
		{
			PaddingLeft = left;
			PaddingTop = top;
			PaddingRight = right;
			PaddingBottom = bottom;
		}

		public virtual View FindViewById(int id) => id != -1 && Id == id ? this : null;
		public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

		public bool Post(Action action)
		{
			Device.Current.Main.Post(action);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			Device.Current.Main.Post(action, delayMillis);
			return true;
		}

		public bool RequestFocus()
		{
			Device.Current.Focus(this);
			return true;
		}

		public void ClearFocus() => Device.Current.Focus(null);
		internal void SetFocused(bool focused) => IsFocused = focused;

		public void Invalidate() { }
		public void RequestLayout() { }

		public void SetOnApplyWindowInsetsListener(IOnApplyWindowInsetsListener listener) => insetsListener = listener;

		// Measuring, layout and drawing only matter to custom views that compute sizes for touches.
		public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
			SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));

		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
		{
			MeasuredWidth = measuredWidth;
			MeasuredHeight = measuredHeight;
		}

		/// <summary>
		/// Only the size is kept and nothing is laid out; Android also stores the position and
		/// calls onLayout.
		/// </summary>
		public void Layout(int l, int t, int r, int b)
		{
			Width = r - l;
			Height = b - t;
		}

		public virtual void Draw(Canvas canvas) => OnDraw(canvas);
		protected virtual void OnDraw(Canvas canvas) { }

		public static int ResolveSize(int size, int measureSpec) => MeasureSpec.GetMode(measureSpec) switch {
			MeasureSpecMode.Exactly => MeasureSpec.GetSize(measureSpec),
			MeasureSpecMode.AtMost => Math.Min(size, MeasureSpec.GetSize(measureSpec)),
			_ => size,
		};

		public static class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
			public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
			public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
		}

		public interface IOnClickListener
		{
			void OnClick(View v);
		}

		public interface IOnApplyWindowInsetsListener
		{
			WindowInsets OnApplyWindowInsets(View v, WindowInsets insets);
		}

		public class LongClickEventArgs(bool handled) : EventArgs
		{
			public bool Handled { get; set; } = handled;
		}

		public class TouchEventArgs(bool handled, MotionEvent e) : EventArgs
		{
			public bool Handled { get; set; } = handled;
			public MotionEvent Event { get; } = e;
		}
	}

	/// <summary>The device's screen has no system bars or keyboard taking space: all insets are zero.</summary>
	public class WindowInsets : Java.Lang.Object
	{
		internal WindowInsets() { }

		public Android.Graphics.Insets GetInsets(int typeMask) => new(0, 0, 0, 0);

		public static class Type
		{
			public static int StatusBars() => 1;
			public static int NavigationBars() => 2;
			public static int Ime() => 8;
			public static int SystemBars() => 7;
		}
	}

	public class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new();

		public ViewGroup(Context context) : base(context) { }

		IViewParent IViewParent.Parent => Parent;

		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
		internal IReadOnlyList<View> Children => children;

		public void AddView(View child) => AddView(child, -1, child.LayoutParameters);
		public void AddView(View child, int index) => AddView(child, index, child.LayoutParameters);
		public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
		public void AddView(View child, int width, int height) => AddView(child, -1, new LayoutParams(width, height));

		public virtual void AddView(View child, int index, LayoutParams @params)
		{
			if (child.Parent != null)
				throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			// A child added without params gets match-parent width and wrap-content height here;
			// Android's base ViewGroup defaults to wrap-content for both.
			child.LayoutParameters = ConvertLayoutParams(@params ?? new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent));
			child.Parent = this;
			// An index past the end appends here; Android throws for an index greater than the
			// child count and appends only for a negative one.
			if (index < 0 || index > children.Count)
				children.Add(child);
			else
				children.Insert(index, child);
		}

		public virtual void RemoveView(View view)
		{
			if (children.Remove(view))
				view.Parent = null;
		}

		public void RemoveViewAt(int index) => RemoveView(children[index]);

		public virtual void RemoveAllViews()
		{
			foreach (var c in children)
				c.Parent = null;
			children.Clear();
		}

		public void RequestDisallowInterceptTouchEvent(bool disallowIntercept) { }

		public override View FindViewById(int id)
		{
			if (id != -1 && Id == id)
				return this;
			foreach (var c in children)
				if (c.FindViewById(id) is View found)
					return found;
			return null;
		}

		/// <summary>The layout params kind this container keeps for its children.</summary>
		internal virtual LayoutParams ConvertLayoutParams(LayoutParams p) => p;

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int FillParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public LayoutParams(LayoutParams source) : this(source.Width, source.Height) { }

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public MarginLayoutParams(LayoutParams source) : base(source)
			{
				if (source is MarginLayoutParams m)
					SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
			}

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }

			public void SetMargins(int left, int top, int right, int bottom)
			{
				LeftMargin = left;
				TopMargin = top;
				RightMargin = right;
				BottomMargin = bottom;
			}
		}
	}
}
