// Replacement of the Syncfusion PDF API on PDFsharp: page number, page count and composite fields, resolved per page when saved.
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	/// <summary>
	/// Text whose value depends on the page it ends up on. It is resolved when the document is
	/// saved; its location is taken in the coordinates of that page's graphics, also when it was
	/// drawn into a template.
	/// </summary>
	public abstract class PdfAutomaticField
	{
		private protected PdfAutomaticField( PdfFont font )
		{
			Font = font;
		}

		internal PdfFont Font { get; }

		/// <summary>Where the text goes, relative to the location it is drawn at; a zero size lets it run from there.</summary>
		public RectangleF Bounds { get; set; }

		public PdfStringFormat StringFormat { get; set; }

		internal abstract string GetValue( int pageNumber, int pageCount );

		public void Draw( PdfGraphics graphics, float x, float y )
		{
			graphics.Add( new FieldOp( this, x, y ) );
		}
	}

	public class PdfPageNumberField : PdfAutomaticField
	{
		public PdfPageNumberField( PdfFont font ) : base( font )
		{
		}

		internal override string GetValue( int pageNumber, int pageCount ) => pageNumber.ToString( System.Globalization.CultureInfo.InvariantCulture );
	}

	public class PdfPageCountField : PdfAutomaticField
	{
		public PdfPageCountField( PdfFont font ) : base( font )
		{
		}

		internal override string GetValue( int pageNumber, int pageCount ) => pageCount.ToString( System.Globalization.CultureInfo.InvariantCulture );
	}

	/// <summary>A format string ({0}, {1}, ...) filled with the values of other fields.</summary>
	public class PdfCompositeField : PdfAutomaticField
	{
		public PdfCompositeField( PdfFont font, string text, params PdfAutomaticField[] list ) : base( font )
		{
			Text = text;
			AutomaticFields = list ?? Array.Empty<PdfAutomaticField>();
		}

		private string Text { get; }

		private PdfAutomaticField[] AutomaticFields { get; }

		internal override string GetValue( int pageNumber, int pageCount ) =>
			string.Format( Text ?? "", AutomaticFields.Select( f => (object) f.GetValue( pageNumber, pageCount ) ).ToArray() );
	}
}
