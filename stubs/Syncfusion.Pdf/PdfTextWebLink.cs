// Replacement of the Syncfusion PDF API on PDFsharp: a text that links to a web address.
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Interactive
{
	public class PdfTextWebLink
	{
		public string Text { get; set; }

		public string Url { get; set; }

		public PdfFont Font { get; set; }

		/// <summary>Black when null.</summary>
		public PdfBrush Brush { get; set; }

		/// <summary>Draws the text from the location, and makes its area a link to the address on the page it ends up on.</summary>
		public void DrawTextWebLink( PdfGraphics graphics, PointF location )
		{
			if( Font == null )
				throw new InvalidOperationException( "The link has no font." );
			TextBlock block = TextLayout.Layout( Text, Font, 0, new PdfStringFormat() );
			block.CreateOps( Brush, location.X, 0, location.Y, 0, block.Lines.Count ).ForEach( graphics.Add );
			if( !string.IsNullOrEmpty( Url ) && block.Lines.Count > 0 )
				graphics.Add( new LinkOp( new RectangleF( location.X, location.Y, block.Width, block.Height ), Url ) );
		}
	}
}
