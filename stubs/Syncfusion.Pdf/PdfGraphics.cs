// Replacement of the Syncfusion PDF API on PDFsharp: graphics, colours, brushes, pens, margins, templates and bitmaps.
using PdfSharp.Drawing;
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics
{
	/// <summary>
	/// Records what is drawn, in points from the top left of its area; the records are played
	/// onto PDFsharp pages when the document is saved.
	/// </summary>
	public class PdfGraphics
	{
		private readonly List<GraphicsOp> ops = new List<GraphicsOp>();

		internal PdfGraphics( SizeF size )
		{
			Size = size;
		}

		/// <summary>The size of the area drawn into (the client area of a page, the template's size).</summary>
		internal SizeF Size { get; }

		internal IReadOnlyList<GraphicsOp> Ops => ops;

		internal void Add( GraphicsOp op ) => ops.Add( op );

		public void DrawString( string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle )
		{
			DrawString( s, font, brush, layoutRectangle, null );
		}

		/// <summary>
		/// Draws the text into the rectangle, wrapped at its width as the format says, aligned in
		/// it and, unless the format says NoClip, clipped to it. A zero width or height leaves that
		/// direction open.
		/// </summary>
		public void DrawString( string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle, PdfStringFormat format )
		{
			StringOps( s, font, brush, layoutRectangle, format ).ForEach( Add );
		}

		internal static List<GraphicsOp> StringOps( string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle, PdfStringFormat format )
		{
			if( font == null )
				throw new ArgumentNullException( nameof( font ) );
			format ??= new PdfStringFormat();
			TextBlock block = TextLayout.Layout( s, font, layoutRectangle.Width, format );
			float top = layoutRectangle.Y;

			if( layoutRectangle.Height > 0 )
			{
				float free = layoutRectangle.Height - block.Height;
				if( format.LineAlignment == PdfVerticalAlignment.Middle )
					top += free / 2;
				else if( format.LineAlignment == PdfVerticalAlignment.Bottom )
					top += free;
			}

			var lineOps = block.CreateOps( brush, layoutRectangle.X, layoutRectangle.Width, top, 0, block.Lines.Count );
			bool clip = !format.NoClip && layoutRectangle.Width > 0 && layoutRectangle.Height > 0;
			return clip ? new List<GraphicsOp> { new GroupOp( lineOps, 0, 0, layoutRectangle ) } : lineOps;
		}

		public void DrawLine( PdfPen pen, PointF point1, PointF point2 )
		{
			Add( new LineOp( pen, point1.X, point1.Y, point2.X, point2.Y ) );
		}

		public void DrawRectangle( PdfBrush brush, float x, float y, float width, float height )
		{
			Add( new RectangleOp( brush, new RectangleF( x, y, width, height ) ) );
		}

		public void DrawImage( PdfImage image, RectangleF rectangle )
		{
			if( image == null )
				throw new ArgumentNullException( nameof( image ) );
			Add( new ImageOp( image, rectangle ) );
		}
	}

	public class PdfMargins
	{
		public PdfMargins()
		{
			All = 40;
		}

		public float Left { get; set; }
		public float Top { get; set; }
		public float Right { get; set; }
		public float Bottom { get; set; }

		public float All
		{
			set => Left = Top = Right = Bottom = value;
		}

		internal PdfMargins Clone() => (PdfMargins) MemberwiseClone();
	}

	public struct PdfColor
	{
		private readonly bool notEmpty;

		/// <param name="gray">From 0 (black) to 1 (white).</param>
		public PdfColor( float gray ) : this( ToByte( gray ), ToByte( gray ), ToByte( gray ) )
		{
		}

		public PdfColor( byte red, byte green, byte blue )
		{
			R = red;
			G = green;
			B = blue;
			notEmpty = true;
		}

		/// <summary>No colour: what is drawn with it does not show.</summary>
		public static PdfColor Empty => default;

		internal byte R { get; }
		internal byte G { get; }
		internal byte B { get; }

		internal bool IsEmpty => !notEmpty;

		internal XColor ToXColor() => XColor.FromArgb( R, G, B );

		private static byte ToByte( float value ) => (byte) Math.Round( Math.Clamp( value, 0f, 1f ) * 255 );
	}

	public abstract class PdfBrush
	{
		internal abstract XBrush ToXBrush();
	}

	public class PdfSolidBrush : PdfBrush
	{
		public PdfSolidBrush( PdfColor color )
		{
			Color = color;
		}

		internal PdfColor Color { get; }

		internal override XBrush ToXBrush() => Color.IsEmpty ? null : new XSolidBrush( Color.ToXColor() );
	}

	public static class PdfBrushes
	{
		public static PdfBrush Black { get; } = new PdfSolidBrush( new PdfColor( 0, 0, 0 ) );
	}

	public class PdfPen
	{
		public PdfPen( PdfColor color, float width )
		{
			Color = color;
			Width = width;
		}

		public PdfPen( PdfBrush brush, float width ) : this( ColorOf( brush ), width )
		{
		}

		public PdfPen( PdfBrush brush ) : this( brush, 1 )
		{
		}

		internal PdfColor Color { get; set; }

		public float Width { get; set; }

		/// <summary>Setting a brush takes its colour.</summary>
		public PdfBrush Brush
		{
			get => new PdfSolidBrush( Color );
			set => Color = ColorOf( value );
		}

		/// <summary>A pen without colour or width draws nothing.</summary>
		internal bool IsVisible => !Color.IsEmpty && Width > 0;

		internal XPen ToXPen() => new XPen( Color.ToXColor(), Width );

		private static PdfColor ColorOf( PdfBrush brush ) => brush is PdfSolidBrush solid ? solid.Color : PdfColor.Empty;
	}

	/// <summary>
	/// A reusable drawing of a given size; drawing it places what was drawn into it, clipped to its
	/// bounds. Page number fields drawn into it are resolved for each page it ends up on.
	/// </summary>
	public class PdfTemplate
	{
		public PdfTemplate( float width, float height )
		{
			Graphics = new PdfGraphics( new SizeF( width, height ) );
		}

		public PdfGraphics Graphics { get; }

		public RectangleF GetBounds() => new RectangleF( 0, 0, Graphics.Size.Width, Graphics.Size.Height );

		public void Draw( PdfGraphics graphics )
		{
			Draw( graphics, new PointF( 0, 0 ) );
		}

		public void Draw( PdfGraphics graphics, PointF location )
		{
			graphics.Add( new GroupOp( Graphics.Ops, location.X, location.Y, GetBounds() ) );
		}
	}

	public abstract class PdfImage
	{
		/// <summary>Width in pixels.</summary>
		public abstract int Width { get; }

		/// <summary>Height in pixels.</summary>
		public abstract int Height { get; }

		internal abstract XImage CreateXImage();
	}

	/// <summary>A PNG, JPEG or BMP image; other data throws <see cref="PdfException" />.</summary>
	public class PdfBitmap : PdfImage
	{
		private readonly byte[] bytes;
		private readonly int width;
		private readonly int height;

		public PdfBitmap( Stream stream )
		{
			if( stream == null )
				throw new ArgumentNullException( nameof( stream ) );
			using( var copy = new MemoryStream() )
			{
				stream.CopyTo( copy );
				bytes = copy.ToArray();
			}

			try
			{
				using XImage image = CreateXImage();
				width = image.PixelWidth;
				height = image.PixelHeight;
			}
			catch( Exception e ) when( e is not PdfException )
			{
				throw new PdfException( "The image could not be read: " + e.Message, e );
			}

			if( width <= 0 || height <= 0 )
				throw new PdfException( "The image has no pixels." );
		}

		public override int Width => width;

		public override int Height => height;

		internal override XImage CreateXImage() => XImage.FromStream( new MemoryStream( bytes, false ) );
	}
}
