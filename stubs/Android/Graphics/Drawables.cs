// Stand-in of the Android platform: drawables (bounds kept, drawing does nothing).
namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
		public virtual int IntrinsicWidth => -1;
		public virtual int IntrinsicHeight => -1;

		public Rect Bounds { get; set; } = new(0, 0, 0, 0);

		public void SetBounds(int left, int top, int right, int bottom) => Bounds = new Rect(left, top, right, bottom);

		public virtual void Draw(Canvas canvas) { }
	}

	public class BitmapDrawable : Drawable
	{
		readonly Bitmap bitmap;
		public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap) => this.bitmap = bitmap;
		public override int IntrinsicWidth => bitmap.Width;
		public override int IntrinsicHeight => bitmap.Height;
	}

	public enum GradientType { LinearGradient, RadialGradient, SweepGradient }

	public enum ShapeType { Rectangle, Oval, Line, Ring }

	public class GradientDrawable : Drawable
	{
		/// <summary>
		/// These setters store nothing in this stub, unlike Android, where shape, gradient,
		/// colours, radius and orientation change what the drawable paints.
		/// </summary>
		public void SetGradientType(GradientType gradient) { }
		public void SetShape(ShapeType shape) { }
		public void SetColors(int[] colors) { }
		public void SetGradientRadius(float gradientRadius) { }
		public void SetOrientation(Orientation orientation) { }
		public void SetCornerRadius(float radius) { }

		public sealed class Orientation
		{
			Orientation() { }
			public static readonly Orientation LeftRight = new();
		}
	}
}
