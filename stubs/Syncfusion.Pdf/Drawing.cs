// Replacement of the Syncfusion PDF API on PDFsharp: the point, size and rectangle types of Syncfusion.Drawing.
namespace Syncfusion.Drawing
{
	/// <summary>A point in points (1/72 inch), y growing downwards.</summary>
	public struct PointF
	{
		public PointF( float x, float y )
		{
			X = x;
			Y = y;
		}

		public float X { get; set; }
		public float Y { get; set; }

		public override string ToString() => $"{{X={X}, Y={Y}}}";
	}

	public struct SizeF
	{
		public SizeF( float width, float height )
		{
			Width = width;
			Height = height;
		}

		public float Width { get; set; }
		public float Height { get; set; }

		public override string ToString() => $"{{Width={Width}, Height={Height}}}";
	}

	public struct RectangleF
	{
		public RectangleF( float x, float y, float width, float height )
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public float X { get; set; }
		public float Y { get; set; }
		public float Width { get; set; }
		public float Height { get; set; }

		public float Left => X;
		public float Top => Y;
		public float Bottom => Y + Height;

		public override string ToString() => $"{{X={X}, Y={Y}, Width={Width}, Height={Height}}}";
	}
}
