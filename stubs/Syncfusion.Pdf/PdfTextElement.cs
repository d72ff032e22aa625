// Replacement of the Syncfusion PDF API on PDFsharp: text elements that lay out and flow onto new pages.
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics
{
	/// <summary>Where an element ended: its last page and its bounds on that page.</summary>
	public class PdfLayoutResult
	{
		public PdfLayoutResult( PdfPage page, RectangleF bounds )
		{
			Page = page;
			Bounds = bounds;
		}

		public PdfPage Page { get; }

		public RectangleF Bounds { get; }
	}

	/// <summary>How an element is laid out over pages: it goes on onto the following pages.</summary>
	public class PdfLayoutFormat
	{
	}

	public class PdfTextElement
	{
		public PdfTextElement( string text, PdfFont font ) : this( text, font, null, null, null )
		{
		}

		public PdfTextElement( string text, PdfFont font, PdfBrush brush ) : this( text, font, null, brush, null )
		{
		}

		/// <param name="pen">Must be null: outlined text is not supported.</param>
		public PdfTextElement( string text, PdfFont font, PdfPen pen, PdfBrush brush, PdfStringFormat format )
		{
			if( pen != null )
				throw new NotSupportedException( "Outlined text is not supported." );
			Text = text;
			Font = font ?? throw new ArgumentNullException( nameof( font ) );
			Brush = brush;
			StringFormat = format;
		}

		private string Text { get; }

		private PdfFont Font { get; }

		/// <summary>Black when null.</summary>
		private PdfBrush Brush { get; }

		public PdfStringFormat StringFormat { get; set; }

		/// <summary>
		/// Draws from the point: left-aligned text starts there and wraps at the right edge of the
		/// client area, right-aligned text ends there, centred text is centred on it.
		/// </summary>
		public PdfLayoutResult Draw( PdfPage page, PointF location )
		{
			return Layout( page, page.Graphics, new RectangleF( location.X, location.Y, 0, 0 ), true );
		}

		/// <summary>Draws wrapped at the width, going on onto the next pages.</summary>
		public PdfLayoutResult Draw( PdfPage page, PointF location, float width, PdfLayoutFormat format )
		{
			return Layout( page, page.Graphics, new RectangleF( location.X, location.Y, width, 0 ), true );
		}

		/// <summary>
		/// Draws wrapped at the rectangle's width (or as from its location when it has none), down
		/// to its bottom (or the page's when it has no height), going on onto the next pages.
		/// </summary>
		public PdfLayoutResult Draw( PdfPage page, RectangleF layoutRectangle )
		{
			return Layout( page, page.Graphics, layoutRectangle, true );
		}

		/// <summary>Draws from the point as <see cref="Draw(PdfPage, PointF)" /> does, without going on to other pages.</summary>
		public void Draw( PdfGraphics graphics, PointF location )
		{
			Layout( null, graphics, new RectangleF( location.X, location.Y, 0, 0 ), false );
		}

		private PdfLayoutResult Layout( PdfPage page, PdfGraphics graphics, RectangleF rect, bool paginate )
		{
			PdfStringFormat format = StringFormat ?? new PdfStringFormat();
			float areaWidth = graphics.Size.Width;

			// The box the lines are aligned in; a zero box width aligns them on the point x.
			float boxX = rect.X;
			float boxWidth = rect.Width;
			float wrapWidth = rect.Width;
			if( rect.Width <= 0 )
			{
				boxWidth = 0;
				wrapWidth = format.Alignment switch
				{
					PdfTextAlignment.Right => rect.X,
					PdfTextAlignment.Center => 2 * Math.Min( rect.X, areaWidth - rect.X ),
					_ => areaWidth - rect.X
				};
			}

			TextBlock block = TextLayout.Layout( Text, Font, wrapWidth, format );
			float resultWidth = rect.Width > 0 ? rect.Width : block.Width;
			float resultX = rect.Width > 0
				? rect.X
				: format.Alignment switch
				{
					PdfTextAlignment.Right => rect.X - block.Width,
					PdfTextAlignment.Center => rect.X - block.Width / 2,
					_ => rect.X
				};

			float y = rect.Y;
			float pageTop = rect.Y;
			int next = 0;
			int total = block.Lines.Count;
			float lineHeight = block.LineHeight;
			float bottom = rect.Height > 0 ? rect.Y + rect.Height : graphics.Size.Height;

			while( next < total )
			{
				int fit = paginate ? (int) Math.Floor( ( bottom - y ) / lineHeight + 0.001 ) : total - next;
				if( fit <= 0 )
				{
					if( y <= 0 )
						fit = 1; // a line taller than the page still goes somewhere
					else
					{
						page = page.NextPage();
						graphics = page.Graphics;
						y = pageTop = 0;
						bottom = graphics.Size.Height;
						continue;
					}
				}

				int count = Math.Min( fit, total - next );
				block.CreateOps( Brush, boxX, boxWidth, y, next, count ).ForEach( graphics.Add );
				next += count;
				y += count * lineHeight;
			}

			return new PdfLayoutResult( page, new RectangleF( resultX, pageTop, resultWidth, y - pageTop ) );
		}
	}
}
