// Replacement of the Syncfusion PDF API on PDFsharp: plays the recorded drawing onto PDFsharp pages and saves them.
using PdfSharp.Drawing;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpPage = PdfSharp.Pdf.PdfPage;

namespace Syncfusion.Pdf
{
	internal static class PdfRenderer
	{
		public static void Save( PdfDocument document, Stream stream )
		{
			FontRegistry.EnsureInstalled();
			using var output = new SharpDocument();
			int pageCount = document.Pages.Count;
			var images = new Dictionary<PdfImage, XImage>();

			try
			{
				for( int i = 0; i < pageCount; i++ )
				{
					PdfPage page = document.Pages[i];
					SharpPage sharpPage = output.AddPage();
					sharpPage.Width = XUnit.FromPoint( page.Size.Width );
					sharpPage.Height = XUnit.FromPoint( page.Size.Height );
					using XGraphics gfx = XGraphics.FromPdfPage( sharpPage );
					var context = new RenderContext( gfx, sharpPage, i + 1, pageCount, page.Margins.Left, page.Margins.Top, images );
					foreach( GraphicsOp op in page.Graphics.Ops )
						op.Render( context, page.Margins.Left, page.Margins.Top );
					// Automatic fields go onto the page itself, outside any template's clip.
					foreach( FieldOp field in context.Fields )
						field.RenderField( context );
				}

				output.Save( stream, false );
			}
			finally
			{
				foreach( XImage image in images.Values )
					image.Dispose();
			}
		}
	}

	namespace Graphics
	{
		internal sealed class RenderContext
		{
			private readonly Dictionary<PdfImage, XImage> images;

			public RenderContext( XGraphics gfx, SharpPage page, int pageNumber, int pageCount, float fieldOriginX, float fieldOriginY,
				Dictionary<PdfImage, XImage> images )
			{
				Gfx = gfx;
				Page = page;
				PageNumber = pageNumber;
				PageCount = pageCount;
				FieldOriginX = fieldOriginX;
				FieldOriginY = fieldOriginY;
				this.images = images;
			}

			public XGraphics Gfx { get; }
			public SharpPage Page { get; }
			public List<FieldOp> Fields { get; } = new List<FieldOp>();
			public int PageNumber { get; }
			public int PageCount { get; }

			/// <summary>The origin of the page's graphics, where automatic fields are placed from.</summary>
			public float FieldOriginX { get; }

			public float FieldOriginY { get; }

			public XImage GetImage( PdfImage image )
			{
				if( !images.TryGetValue( image, out XImage xImage ) )
					images[image] = xImage = image.CreateXImage();
				return xImage;
			}
		}

		/// <summary>One recorded drawing step, played at an offset on the page.</summary>
		internal abstract class GraphicsOp
		{
			public abstract void Render( RenderContext context, double x, double y );
		}

		internal sealed class TextOp : GraphicsOp
		{
			private readonly string text;
			private readonly PdfFont font;
			private readonly PdfBrush brush;
			private readonly float x;
			private readonly float top;

			public TextOp( string text, PdfFont font, PdfBrush brush, float x, float top )
			{
				this.text = text;
				this.font = font;
				this.brush = brush;
				this.x = x;
				this.top = top;
			}

			public override void Render( RenderContext context, double x, double y )
			{
				XBrush xBrush = brush.ToXBrush();
				if( xBrush != null )
					context.Gfx.DrawString( text, font.XFont, xBrush, x + this.x, y + top, XStringFormats.TopLeft );
			}
		}

		internal sealed class LineOp : GraphicsOp
		{
			private readonly PdfPen pen;
			private readonly float x1, y1, x2, y2;

			public LineOp( PdfPen pen, float x1, float y1, float x2, float y2 )
			{
				// The pen's state at drawing time counts, as later changes to it do not redraw.
				this.pen = new PdfPen( pen.Color, pen.Width );
				this.x1 = x1;
				this.y1 = y1;
				this.x2 = x2;
				this.y2 = y2;
			}

			public override void Render( RenderContext context, double x, double y )
			{
				if( pen.IsVisible )
					context.Gfx.DrawLine( pen.ToXPen(), x + x1, y + y1, x + x2, y + y2 );
			}
		}

		internal sealed class RectangleOp : GraphicsOp
		{
			private readonly PdfBrush brush;
			private readonly RectangleF rect;

			public RectangleOp( PdfBrush brush, RectangleF rect )
			{
				this.brush = brush;
				this.rect = rect;
			}

			public override void Render( RenderContext context, double x, double y )
			{
				XBrush xBrush = brush?.ToXBrush();
				if( xBrush != null )
					context.Gfx.DrawRectangle( xBrush, x + rect.X, y + rect.Y, rect.Width, rect.Height );
			}
		}

		internal sealed class ImageOp : GraphicsOp
		{
			private readonly PdfImage image;
			private readonly RectangleF rect;

			public ImageOp( PdfImage image, RectangleF rect )
			{
				this.image = image;
				this.rect = rect;
			}

			public override void Render( RenderContext context, double x, double y )
			{
				context.Gfx.DrawImage( context.GetImage( image ), x + rect.X, y + rect.Y, rect.Width, rect.Height );
			}
		}

		/// <summary>Other ops moved by an offset and, when a clip is given, clipped to it (in their own coordinates).</summary>
		internal sealed class GroupOp : GraphicsOp
		{
			private readonly IReadOnlyList<GraphicsOp> ops;
			private readonly float dx, dy;
			private readonly RectangleF? clip;

			public GroupOp( IReadOnlyList<GraphicsOp> ops, float dx, float dy, RectangleF? clip )
			{
				this.ops = ops;
				this.dx = dx;
				this.dy = dy;
				this.clip = clip;
			}

			public override void Render( RenderContext context, double x, double y )
			{
				x += dx;
				y += dy;
				XGraphicsState state = null;
				if( clip is RectangleF c )
				{
					state = context.Gfx.Save();
					context.Gfx.IntersectClip( new XRect( x + c.X, y + c.Y, Math.Max( 0, c.Width ), Math.Max( 0, c.Height ) ) );
				}

				foreach( GraphicsOp op in ops )
					op.Render( context, x, y );

				if( state != null )
					context.Gfx.Restore( state );
			}
		}

		/// <summary>
		/// An automatic field: drawn when the rest of the page is, from the origin of the page's
		/// graphics whatever it was drawn into.
		/// </summary>
		internal sealed class FieldOp : GraphicsOp
		{
			private readonly PdfAutomaticField field;
			private readonly float x, y;

			public FieldOp( PdfAutomaticField field, float x, float y )
			{
				this.field = field;
				this.x = x;
				this.y = y;
			}

			public override void Render( RenderContext context, double x, double y )
			{
				context.Fields.Add( this );
			}

			public void RenderField( RenderContext context )
			{
				string value = field.GetValue( context.PageNumber, context.PageCount );
				RectangleF bounds = field.Bounds;
				var rect = new RectangleF( this.x + bounds.X, this.y + bounds.Y, bounds.Width, bounds.Height );
				foreach( GraphicsOp op in PdfGraphics.StringOps( value, field.Font, null, rect, field.StringFormat ) )
					op.Render( context, context.FieldOriginX, context.FieldOriginY );
			}
		}

		/// <summary>A link annotation over an area of the page.</summary>
		internal sealed class LinkOp : GraphicsOp
		{
			private readonly RectangleF rect;
			private readonly string url;

			public LinkOp( RectangleF rect, string url )
			{
				this.rect = rect;
				this.url = url;
			}

			public override void Render( RenderContext context, double x, double y )
			{
				double pageHeight = context.Page.Height.Point;
				double left = x + rect.X;
				double top = y + rect.Y;
				// Annotation rectangles are in PDF user space, whose y grows upwards from the bottom.
				var area = new PdfSharp.Pdf.PdfRectangle( new XPoint( left, pageHeight - top - rect.Height ), new XPoint( left + rect.Width, pageHeight - top ) );
				context.Page.AddWebLink( area, url );
			}
		}
	}
}
