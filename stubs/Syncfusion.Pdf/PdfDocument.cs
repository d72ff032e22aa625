// Replacement of the Syncfusion PDF API on PDFsharp: documents, page settings, pages and saving.
using System.Collections;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	/// <summary>
	/// A document whose pages record what is drawn on them; <see cref="Save" /> lays the pages out
	/// in a PDFsharp document, resolving page number fields per page.
	/// </summary>
	public class PdfDocument
	{
		public PdfDocument()
		{
			Pages = new PdfPageCollection( this );
		}

		public PdfPageSettings PageSettings { get; } = new PdfPageSettings();

		public PdfPageCollection Pages { get; }

		public int PageCount => Pages.Count;

		public void Save( Stream stream )
		{
			if( stream == null )
				throw new ArgumentNullException( nameof( stream ) );
			PdfRenderer.Save( this, stream );
		}

		/// <summary>Ends the work on the document; the recorded pages are kept, so nothing is released.</summary>
		public void Close()
		{
		}
	}

	public class PdfPageSettings
	{
		public SizeF Size { get; set; } = PdfPageSize.A4;

		/// <summary>Defaults to 40 points on each side.</summary>
		public PdfMargins Margins { get; } = new PdfMargins();

		public float Width => Size.Width;

		public void SetMargins( float margin )
		{
			Margins.All = margin;
		}
	}

	/// <summary>Paper sizes in points.</summary>
	public static class PdfPageSize
	{
		public static readonly SizeF A4 = new SizeF( 595, 842 );
		public static readonly SizeF Letter = new SizeF( 612, 792 );
		public static readonly SizeF Legal = new SizeF( 612, 1008 );
	}

	public class PdfPageCollection : IEnumerable<PdfPage>
	{
		private readonly List<PdfPage> pages = new List<PdfPage>();
		private readonly PdfDocument document;

		internal PdfPageCollection( PdfDocument document )
		{
			this.document = document;
		}

		public int Count => pages.Count;

		public PdfPage this[ int index ] => pages[index];

		/// <summary>Adds a page with the document's current page settings.</summary>
		public PdfPage Add()
		{
			PdfPageSettings settings = document.PageSettings;
			var page = new PdfPage( document, settings.Size, settings.Margins.Clone() );
			pages.Add( page );
			return page;
		}

		internal int IndexOf( PdfPage page ) => pages.IndexOf( page );

		public IEnumerator<PdfPage> GetEnumerator() => pages.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// A page; its <see cref="Graphics" /> draws into the client area (the page less its margins).
	/// </summary>
	public class PdfPage
	{
		internal PdfPage( PdfDocument document, SizeF size, PdfMargins margins )
		{
			Document = document;
			Size = size;
			Margins = margins;
			Graphics = new PdfGraphics( GetClientSize() );
		}

		internal PdfDocument Document { get; }

		internal PdfMargins Margins { get; }

		internal SizeF Size { get; }

		public PdfGraphics Graphics { get; }

		public SizeF GetClientSize() =>
			new SizeF( Size.Width - Margins.Left - Margins.Right, Size.Height - Margins.Top - Margins.Bottom );

		/// <summary>
		/// A page-sized template holding what was drawn on this page, at its place on the page.
		/// </summary>
		public PdfTemplate CreateTemplate()
		{
			var template = new PdfTemplate( Size.Width, Size.Height );
			template.Graphics.Add( new GroupOp( Graphics.Ops, Margins.Left, Margins.Top, null ) );
			return template;
		}

		/// <summary>The page after this one in its document, added when this is the last.</summary>
		internal PdfPage NextPage()
		{
			int index = Document.Pages.IndexOf( this );
			return index + 1 < Document.Pages.Count ? Document.Pages[index + 1] : Document.Pages.Add();
		}
	}

	public class PdfException : Exception
	{
		public PdfException( string message ) : base( message )
		{
		}

		public PdfException( string message, Exception innerException ) : base( message, innerException )
		{
		}
	}
}
