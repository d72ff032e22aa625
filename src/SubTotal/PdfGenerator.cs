/*
 * Renders an invoice into PDF bytes with the Syncfusion PDF library, then hands those bytes to
 * sharing, viewing or a save-file flow. GetBytes opens one font stream, picks one of four layout
 * builders by the invoice type's layout index, saves the resulting document to memory and closes
 * it. Each builder draws the header, line items, totals and terms, using PrintLineItems for the
 * item grid and the measuring helpers for column widths. CreateTemplate1, CreateTemplate2 and
 * CreateTemplate3 then copy every page into a zero-margin document, so a footer template can be
 * stamped into what was the bottom margin. Export is split into two calls that share the static
 * invoiceToExport, so ExportPdf must run before HandleSaveActivityResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidX.Activity.Result;
using MeltaRo;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Grid;
using Syncfusion.Pdf.Interactive;
using static SubTotal.App;
using static SubTotal.Helper;

namespace SubTotal
{
	/// <summary>
	/// All members are static; the only mutable state is invoiceToExport, and the company data and
	/// settings come from MyCompany and Settings.
	/// </summary>
	internal static class PdfGenerator
	{
		public static void SharePdf( Invoice invoice )
		{
			// Renders the PDF afresh on each call and removes every '#' from the file name before
			// sharing; ViewPdf and ExportPdf pass the name unchanged.
			Tools.ShareFile( GetBytes( invoice ), invoice.FileName.Replace( "#", "" ) );
		}

		/// <summary>
		/// Holds the invoice between ExportPdf and the later save result. Only one export can be
		/// pending: a second ExportPdf call replaces the first, and the field is null until
		/// ExportPdf has run once.
		/// </summary>
		private static Invoice invoiceToExport;

		public static void ExportPdf( Invoice invoice, ActivityResultLauncher launcher )
		{
			invoiceToExport = invoice;
			// Only the save-file request is started here; no PDF is rendered at this point.
			Tools.SaveFile( launcher, invoice.FileName );
		}

		public static void HandleSaveActivityResult( ActivityResult result )
		{
			// invoiceToExport.GetBytes is passed as a method group rather than as bytes, so the
			// PDF is built from the invoice stored by ExportPdf only when WriteToUrl invokes it;
			// the toast callback is handed over alongside it.
			IOUtil.WriteToUrl( result, invoiceToExport.GetBytes, () =>
			{
				Tools.ShowToast( Resource.String.toast_downloaded_pdf );
			} );
		}

		public static void ViewPdf( Invoice invoice )
		{
			// Renders on every call, like SharePdf, but keeps the file name as it is.
			Tools.OpenFile( GetBytes( invoice ), invoice.FileName );
		}

		public static readonly string[] Fonts = new[]
		{
			"Merriweather", "Roboto Slab", "Open Sans", "Roboto", "Roboto Mono", "Cutive Mono",
			"Courier Prime", "Comfortaa", "Indie Flower"
		};

		/// <summary>
		/// Near-invisible pen (0.1 wide, empty colour) assigned to the borders that should not
		/// show. It is one shared static instance, so every grid that uses it gets the same pen
		/// object.
		/// </summary>
		private static PdfPen zeroWidthPen = new PdfPen( PdfColor.Empty, 0.1f );

		/// <summary>
		/// Equals the number of cases in the GetBytes switch (indices 0 to 3); any other layout
		/// index throws there.
		/// </summary>
		public const int AMOUNT_LAYOUTS = 4;

		/// <summary>
		/// Bound in points for the logo drawn by InsertLogo: its width never exceeds this value and
		/// its height never exceeds this value divided by 1.6, i.e. 100.
		/// </summary>
		private const double LOGO_SIZE = 160;
		/// <summary>
		/// Bound for the footer logo in CreateTemplate2: width at most 100, height at most 100 /
		/// 2.5 = 40.
		/// </summary>
		private const double LOGO_SIZE_SMALL = 100;
		/// <summary>
		/// Format string for the composite page field, filled with page number and page count to
		/// give text such as 2/5; it is also measured as sample text to size the page-number lines.
		/// </summary>
		private const string pageNoText = "{0}/{1}";

		private static PdfDocument GetDocument()
		{
			PdfDocument document = new PdfDocument();
			// Settings.PaperSize values 0, 1 and 2 select A4, Letter and Legal. Each call returns
			// a new document, which the builders rely on when they call this a second time to
			// create the zero-margin copy.
			document.PageSettings.Size = Settings.PaperSize switch
			{
				0 => PdfPageSize.A4,
				1 => PdfPageSize.Letter,
				2 => PdfPageSize.Legal,
				// just use A4 if paperSize is invalid
				_ => PdfPageSize.A4
			};
			return document;
		}

		/// <summary>
		/// Extension method, so callers can write invoice.GetBytes(). The font stream is opened
		/// once and every font of the chosen template is built from it; the using declaration keeps
		/// the stream open until the method returns, after Save and Close.
		/// </summary>
		public static byte[] GetBytes( this Invoice invoice )
		{
			using MemoryStream fontStream = GetFontStream( invoice.InvoiceType.Font );
			// Layouts 0, 1, 2 and 3 select CreateTemplate1, CreateTemplate2, CreateTemplate3 and
			// CreateTemplate4; note that index 2 goes to CreateTemplate3 even though
			// CreateTemplate4 is written before it in this class.
			PdfDocument document = invoice.InvoiceType.Layout switch
			{
				0 => CreateTemplate1( invoice, fontStream ),
				1 => CreateTemplate2( invoice, fontStream ),
				2 => CreateTemplate3( invoice, fontStream ),
				3 => CreateTemplate4( invoice, fontStream ),
				_ => throw new ArgumentOutOfRangeException( nameof( invoice ) )
			};
			using MemoryStream invoiceStream = new MemoryStream();
			// Save writes the document into the memory stream before Close releases it; ToArray
			// copies the bytes out, so the result stays valid after the stream is disposed.
			document.Save( invoiceStream );
			document.Close();
			return invoiceStream.ToArray();
		}

		// Iterate rows and grid
		private static void IterateGrid( PdfGrid pdfGrid, Action<int, int, PdfGridCell> callback )
		{
			// Visits rows top to bottom and the cells of each row left to right, passing row and
			// column indices so callbacks can treat the header row (row 0) or one column
			// differently.
			for( int row = 0; row < pdfGrid.Rows.Count; row++ )
			{
				PdfGridRow pdfGridRow = pdfGrid.Rows[row];

				for( int column = 0; column < pdfGridRow.Cells.Count; column++ )
				{
					callback( row, column, pdfGridRow.Cells[column] );
				}
			}
		}

		// The sum of the columns' widths of the pdf grid
		private static float MeasureWidth( PdfGrid pdfGrid )
		{
			// Besides returning the total, this writes each measured width into its column, so the
			// grid is drawn at exactly that width. Each column gets its widest cell, which
			// MeasureColumnWidth already pads, plus the grid's left and right padding once more.
			// Example: widest text 60 with padding 8 left and 2 right gives 70 from
			// MeasureColumnWidth and 80 as the column width.
			float cellPaddingWidth = pdfGrid.Style.CellPadding.Left + pdfGrid.Style.CellPadding.Right;
			float sum = 0;

			for( int column = 0; column < pdfGrid.Columns.Count; column++ )
			{
				float columnWidth = MeasureColumnWidth( pdfGrid, column ) + cellPaddingWidth;
				sum += pdfGrid.Columns[column].Width = columnWidth;
			}

			return sum;
		}

		private static float MeasureColumnWidth( PdfGrid pdfGrid, int column )
		{
			// Returns the widest cell of the column, header row included. An empty grid gives 0,
			// because Max over no rows would throw. A cell whose Value is not a string, such as a
			// nested description grid, is measured as an empty string and so adds only its
			// padding.
			return pdfGrid.Rows.Count == 0 ? 0 : pdfGrid.Rows.Max( row =>
			{
				PdfGridCell cell = row.Cells[column];

				// cell font can be null, so use either the row font if its not null or the font of the grid
				PdfFont font = cell.Style.Font ?? row.Style.Font ?? pdfGrid.Style.Font;

				// if the row does not specify its own padding, use the padding of the grid
				PdfPaddings cellPadding = cell.Style?.CellPadding ?? pdfGrid.Style.CellPadding;
				// The font falls back from cell to row to grid, so a bold header set on the row
				// style is measured bold; no width limit is passed, so the text is measured
				// without wrapping to a column width.
				float cellValueWidth = font.MeasureString( cell.Value as string ?? "" ).Width;

				// add the padding to the width of the string to calculate the width of that cell
				return cellValueWidth + cellPadding.Left + cellPadding.Right;
			} );
		}

		/// <param name="font">The font to use. May be a different instance than <see cref="InvoiceType.Font" /></param>
		/// <param name="makeUpper">True if the header of the rows should be rendered uppercase</param>
		private static void PrintLineItems( PdfGrid grid, float gridWidth, Invoice invoice, PdfTrueTypeFont font,
			bool makeUpper, Action<PdfGridRowStyle> headerRowStyleCallback, Action<int, int, int?, PdfGridCell> iterateGridCallback )
		{
			// Add header
			PdfGridRow headerRow = grid.Rows.Add();
			// Runs right after the header row is added and before any cell is measured, so a font
			// set here on the header row style is the one MeasureColumnWidth later uses; null is
			// allowed.
			headerRowStyleCallback?.Invoke( headerRow.Style );
			InvoiceType invoiceType = invoice.InvoiceType;

			if( invoice.ShowLineNo )
			{
				// Columns are added one at a time in a fixed order: number, description, quantity,
				// unit, unit price, tax, line total. Adding a column gives the existing header row
				// a new last cell, which is why each heading goes into Cells.Count - 1.
				grid.Columns.Add( 1 );
				headerRow.Cells[headerRow.Cells.Count - 1].Value = invoiceType.LineItemNo;
			}

			if( invoice.ShowDescription )
			{
				grid.Columns.Add( 1 );
				headerRow.Cells[headerRow.Cells.Count - 1].Value = invoiceType.Description;
			}

			if( invoice.ShowQuantity )
			{
				grid.Columns.Add( 1 );
				headerRow.Cells[headerRow.Cells.Count - 1].Value = invoiceType.Quantity;
			}

			if( invoice.ShowUnit )
			{
				grid.Columns.Add( 1 );
				headerRow.Cells[headerRow.Cells.Count - 1].Value = invoiceType.Unit;
			}

			if( invoice.ShowUnitPrice )
			{
				grid.Columns.Add( 1 );
				headerRow.Cells[headerRow.Cells.Count - 1].Value = invoiceType.UnitPrice;
			}

			if( invoice.ShowTax )
			{
				grid.Columns.Add( 1 );
				headerRow.Cells[headerRow.Cells.Count - 1].Value = invoiceType.Tax;
			}

			if( invoice.ShowLineTotal )
			{
				grid.Columns.Add( 1 );
				headerRow.Cells[headerRow.Cells.Count - 1].Value = invoiceType.LineTotal;
			}

			// Upper-casing touches the header texts only; ToString on each value needs every
			// header cell to hold a value, and each added column received one above.
			if( makeUpper )

				foreach( PdfGridCell cell in headerRow.Cells )
				{
					cell.Value = cell.Value.ToString().ToUpper();
				}

			// Grey at 0.47, used for the second line of multi-line descriptions.
			PdfBrush darkGrey = new PdfSolidBrush( new PdfColor( 0.47f ) );

			// Add items
			foreach( InvoiceItem item in invoice.Items )
			{
				// i walks the cells in the same order the header columns were added, so each value
				// lands under its heading; the line total is always last and needs no increment.
				int i = 0;
				PdfGridRow row = grid.Rows.Add();

				if( invoice.ShowLineNo )
				{
					// OrderIndex is zero-based, so the first item prints as 1.
					row.Cells[i++].Value = ( item.OrderIndex + 1 ).ToString();
				}

				if( invoice.ShowDescription )
				{
					AddDescriptionCell( row.Cells[i++], item, darkGrey, font );
				}

				if( invoice.ShowQuantity )
				{
					string quantity = item.Quantity.ToString( Tools.CurrentCulture );

					// When the invoice type's ShowUnit is 2, the unit is appended to the quantity,
					// e.g. 3 and kg give "3 kg"; with an empty unit, Trim drops the trailing space
					// and leaves "3".
					if( invoice.InvoiceType.ShowUnit == 2 )
					{
						quantity = $"{quantity} {item.Unit}".Trim();
					}

					row.Cells[i++].Value = quantity;
				}

				if( invoice.ShowUnit )
				{
					row.Cells[i++].Value = item.Unit;
				}

				if( invoice.ShowUnitPrice )
				{
					row.Cells[i++].Value = FormatPrice( item.UnitPrice, invoice );
				}

				if( invoice.ShowTax )
				{
					// The tax percent uses the current culture, so 19.5 may print as 19,5%.
					row.Cells[i++].Value = item.TaxPercent.ToString( Tools.CurrentCulture ) + '%';
				}

				if( invoice.ShowLineTotal )
				{
					row.Cells[i].Value = item.TotalString;
				}
			}

			// Description column index: 1 when the line-number column comes before it, 0 when it
			// is first, null when descriptions are hidden. Example: line numbers and descriptions
			// both shown give 1.
			int? descriptionColumnIndex = invoice.ShowDescription ? ( invoice.ShowLineNo ? 1 : 0 ) : ( int? ) null;

			// The style callback gets every cell, header row included, before widths are measured,
			// so fonts it sets affect the measurement.
			IterateGrid( grid, ( row, column, cell ) => iterateGridCallback( row, column, descriptionColumnIndex, cell ) );

			// Sizes every column except the description to its content and returns their total;
			// with no description column it returns 0 and leaves the widths unchanged.
			float autoFittedWidth = AutoFitColumns( grid, descriptionColumnIndex );

			if( descriptionColumnIndex == null )
				// If there should be no description column (nested grid), don't do anything, since all columns
				// have same vertical space already
				return;

			// Adjust column width for nested grids in description
			// These are the rows with item descriptions that have nested grids
			foreach( PdfGridRow row in grid.Rows )
			{
				// Get pdf grid in description
				if( row.Cells[descriptionColumnIndex.Value].Value is PdfGrid nestedGrid )
				{
					// A nested description grid gets whatever the fitted columns leave of
					// gridWidth, so it fills the description column. Example: gridWidth 515 and
					// fitted columns totalling 215 give the nested column 300.
					nestedGrid.Columns[0].Width = gridWidth - autoFittedWidth;
				}
			}
		}

		private static void AddDescriptionCell( PdfGridCell cell, InvoiceItem item, PdfBrush darkGrey,
			PdfTrueTypeFont regularFont )
		{
			// Split with a count of 2 gives at most two parts: the first line, and everything
			// after the first newline, which may itself contain more newlines.
			string[] lines = item.Name.Split( '\n', 2 );

			// If multiple lines, sub grid for first row
			if( lines.Length > 1 )
			{
				// Create sub grid in first column
				PdfGrid subGrid = new PdfGrid { Style = { Font = regularFont } };
				// With zero padding, the nested text adds no spacing beyond the outer cell's own
				// padding.
				subGrid.Style.CellPadding.All = 0;
				subGrid.Columns.Add( 1 );

				// Add columns to subgrid
				subGrid.Rows.Add().Cells[0].Value = lines[0].Trim();
				subGrid.Rows.Add().Cells[0].Value = lines[1].Trim();

				IterateGrid( subGrid, ( r, c, cell ) =>
				{
					// Row 0 keeps the regular font; the later row (only row 1 exists here) is dark
					// grey and 1.5 points smaller, e.g. 8.5 for a 10-point font.
					if( r > 0 )
					{
						cell.Style.TextBrush = darkGrey;
						cell.Style.Font = new PdfTrueTypeFont( regularFont, regularFont.Size - 1.5f );
					}

					cell.StringFormat.NoClip = true;
					// Nested cells get the shared near-invisible pen, so no inner borders show
					// inside the description cell.
					cell.Style.Borders.All = zeroWidthPen;
				} );

				// Add everything to main grid
				cell.Value = subGrid;
			}
			else
			{
				// Single-line names are stored as a plain string, which MeasureColumnWidth can
				// measure; nested grids measure as empty.
				cell.Value = item.Name;
			}
		}

		private static PdfLayoutResult InsertLogo( PdfPage page, PdfLayoutResult layoutResult, bool alignLeft = false )
		{
			// Without a logo nothing is drawn, and the incoming layout result is returned
			// unchanged.
			byte[] logo = MyCompany.Logo;

			if( logo != null )
			{
				try
				{
					// Add logo
					PdfBitmap logoBitmap = new PdfBitmap( new MemoryStream( logo ) );

					// Calculate logo size so that it fits into the layout
					double downscaling = Math.Max( 1.6 * logoBitmap.Height / LOGO_SIZE, logoBitmap.Width / LOGO_SIZE );
					// The divisor makes the width fit LOGO_SIZE and the height fit LOGO_SIZE /
					// 1.6, and the larger ratio wins. Example: a 400 x 200 image gives max(1.6 *
					// 200 / 160 = 2, 400 / 160 = 2.5) = 2.5 and is drawn 160 x 80. Small images
					// are scaled up, since the divisor can fall below 1.
					uint logoHeight = ( uint ) ( logoBitmap.Height / downscaling );
					uint logoWidth = ( uint ) ( logoBitmap.Width / downscaling );
					// Right-aligned against the page's client width unless alignLeft is set; the
					// top is the previous element's top, so the logo sits beside that element
					// rather than below it.
					RectangleF logoLayout = new RectangleF( alignLeft ? 0 : page.GetClientSize().Width - logoWidth,
						layoutResult.Bounds.Top, logoWidth, logoHeight );
					page.Graphics.DrawImage( logoBitmap, logoLayout );
					// The returned result spans the logo rectangle, so callers can continue below
					// the logo.
					return new PdfLayoutResult( page, logoLayout );
				}
				catch( PdfException e )
				{
					// If the bytes cannot be loaded as a PDF image, the message is shown on the UI
					// thread and the logo is cleared and saved, so later renders skip it; this
					// render goes on without a logo.
					Tools.RunOnUiThread( () => Helper.ShowToast( e.Message, "", false ) );
					MyCompany.Logo = null;
					DatabaseHelper.UpdateCompany( MyCompany );
				}
			}

			return layoutResult;
		}

		/// <summary>
		/// Automatically adjusts columns of the PdfGrid so that columns are only as wide as needed
		/// </summary>
		/// <param name="pdfGrid">The grid to auto-fit</param>
		/// <param name="descriptionColumnIndex">
		/// The index of the column that is supposed to contain the description text and is not to be auto-fitted. May be null if
		/// all columns should be fitted to the content.
		/// </param>
		/// <returns>The width taken up by the auto-fitted columns. Zero if descriptionColumnIndex is null.</returns>
		private static float AutoFitColumns( PdfGrid pdfGrid, int? descriptionColumnIndex )
		{
			// The -1 passed by CreateTemplate2 and CreateTemplate4 matches no column, so in those
			// calls every column is fitted.
			if( descriptionColumnIndex is null )
				return 0;

			float descriptionColumnWidth = 0;

			for( int column = 0; column < pdfGrid.Columns.Count; column++ )
			{
				if( column != descriptionColumnIndex )
				{
					// Unlike MeasureWidth, no extra grid padding is added here; the measured width
					// already contains the cell padding.
					descriptionColumnWidth += pdfGrid.Columns[column].Width = MeasureColumnWidth( pdfGrid, column );
				}
			}

			// Total width of the fitted columns, which PrintLineItems subtracts from the grid
			// width for nested description grids.
			return descriptionColumnWidth;
		}

		public static void ViewDemoInvoice( InvoiceType invoiceType )
		{
			Helper.DemoInvoice.InvoiceType = invoiceType; // Set demo invoice's type so that user can check the layout
			// Called after the type is swapped and before ViewPdf renders, so totals are
			// invalidated with the new type already in place.
			Helper.DemoInvoice.InvalidateTotals();
			ViewPdf( Helper.DemoInvoice );
		}

		private static MemoryStream GetFontStream( string fontName )
		{
			// A stored company font overrides the font name passed in.
			byte[] customFont = MyCompany.Font;

			if( customFont != null )
			{
				return new MemoryStream( customFont );
			}

			using Stream stream = Android.App.Application.Context.Assets.Open( fontName + ".ttf" );
			// The asset is copied into a memory stream the caller owns and disposes; the using
			// declaration closes the asset stream on return.
			MemoryStream ms = new MemoryStream();
			stream.CopyTo( ms );
			return ms;
		}

		/// <summary>
		/// Layout 0: accent heading at the top left, logo at the top right, invoice number and
		/// dates in a right-aligned grid, buyer on the left, then items, right-aligned totals and
		/// payment terms, and a footer of up to three company text blocks with optional page
		/// numbers.
		/// </summary>
		private static PdfDocument CreateTemplate1( Invoice invoice, MemoryStream fontStream )
		{
			// The company colour hex string becomes the accent brush for the heading, labels,
			// rules and the link.
			var color = ColorConverters.FromHex( MyCompany.Color );
			PdfSolidBrush accentColorBrush = new PdfSolidBrush( new PdfColor( color.R, color.G, color.B ) );
			PdfTrueTypeFont smallFont = new PdfTrueTypeFont( fontStream, 8 );
			PdfTrueTypeFont smallUnderlineFont = new PdfTrueTypeFont( fontStream, 8, PdfFontStyle.Underline );
			PdfTrueTypeFont regularFont = new PdfTrueTypeFont( fontStream, 10 );
			PdfTrueTypeFont regularBoldFont = new PdfTrueTypeFont( fontStream, 10, PdfFontStyle.Bold );
			PdfTrueTypeFont bigFont = new PdfTrueTypeFont( fontStream, 26, PdfFontStyle.Bold );
			PdfDocument document = GetDocument();
			float width = document.PageSettings.Width - document.PageSettings.Margins.Left -
			              document.PageSettings.Margins.Right;

			Company company = MyCompany;
			// Footer blocks are name with address, contact info and payment info; blank ones are
			// dropped, leaving zero to three.
			string[] footerElements = new[] { $"{company.Name}\n{company.Address}", company.ContactInfo, company.PaymentInfo }
				.Where( x => !string.IsNullOrWhiteSpace( x ) ).ToArray();

			// Each kept block gets an equal share of the width, e.g. 500 / 2 = 250 with two
			// blocks. With none, float division gives infinity, but then no block is measured or
			// drawn.
			float segmentWidth = width / footerElements.Length;

			// Footer height is the tallest block wrapped at the segment width; DefaultIfEmpty
			// keeps Max from throwing when no block is left.
			float footerHeight = footerElements.Select( x => smallFont.MeasureString( x, segmentWidth ).Height ).DefaultIfEmpty( 0 ).Max();

			if( Settings.PageNumbering == PageNumbering.Plain )
			{
				// Adds one page-number line plus 8 points of gap.
				footerHeight += 8 + regularFont.MeasureString( pageNoText ).Height;
			}

			if( footerHeight > 0 )
			{
				// Adds 4 points for the accent line drawn at y 1 above the blocks; skipped when
				// the footer is empty.
				footerHeight += 4;
			}

			// Growing the bottom margin before the first page is added shrinks each page's client
			// area, so content that flows onto new pages stops above the footer space.
			document.PageSettings.Margins.Bottom += footerHeight;

			PdfPage page = document.Pages.Add();
			// Client height of the reduced page, later used to place the footer directly below the
			// body.
			float clientHeight = page.GetClientSize().Height;
			// The heading is drawn upper-cased at y 20.
			PdfLayoutResult layoutResult = new PdfTextElement( invoice.InvoiceType.Heading.ToUpper(), bigFont, accentColorBrush ).Draw( page,
				new PointF( 0, 20 ) );
			// The logo aligns with the heading's top on the right; without a logo, the heading's
			// result comes back.
			layoutResult = InsertLogo( page, layoutResult );

			// Invoice info grid
			var grid = new PdfGrid();
			grid.Style.CellPadding.Left = 8;
			grid.Style.Font = regularFont;
			grid.Columns.Add( 2 );
			// Column 0 holds the labels and column 1 the right-aligned values.
			grid.Columns[1].Format.Alignment = PdfTextAlignment.Right;

			var row = grid.Rows.Add();
			row.Cells[0].Value = $"{invoice.InvoiceType.InvoiceNo}:";
			row.Cells[1].Value = invoice.InvoiceNo;
			row = grid.Rows.Add();
			row.Cells[0].Value = $"{invoice.InvoiceType.InvoiceDate}:";
			row.Cells[1].Value = invoice.InvoiceDateString;

			if( invoice.DueDate != null )
			{
				row = grid.Rows.Add();
				row.Cells[0].Value = $"{invoice.InvoiceType.DueDate}:";
				row.Cells[1].Value = invoice.DueDateString;
			}

			// Labels are bold and accent-coloured; all borders are hidden.
			IterateGrid( grid, ( r, c, cell ) =>
			{
				if( c == 0 )
				{
					cell.Style.Font = regularBoldFont;
					cell.Style.TextBrush = accentColorBrush;
				}

				cell.Style.Borders.All = zeroWidthPen;
			} );

			// MeasureWidth sets the column widths and returns their sum, which puts the grid's
			// right edge at the content width. The top is at least 120 (100 plus 20), or 20 below
			// the logo or heading if that ends lower.
			layoutResult = grid.Draw( layoutResult.Page, new PointF( width - MeasureWidth( grid ), Math.Max( 100, layoutResult.Bounds.Bottom ) + 20 ) );

			// Buyer information

			PdfLayoutResult buyerLayoutResult = new PdfTextElement( $"{invoice.BuyerName}\n{invoice.BuyerAddress}", regularFont ).Draw( layoutResult.Page,
				new PointF( 0, layoutResult.Bounds.Top ) );
			// The salutation starts 25 below whichever ends lower, the buyer block or the info
			// grid, and wraps at the content width.
			layoutResult = new PdfTextElement( invoice.SalutationFinal, regularFont ).Draw( layoutResult.Page,
				new RectangleF( 0, Math.Max( buyerLayoutResult.Bounds.Bottom, layoutResult.Bounds.Bottom ) + 25, width, 0 ) );

			// Print line items and totals
			PdfGrid pdfGrid = new PdfGrid { Style = { Font = regularFont } };
			// Four points of padding on every side of each item cell.
			pdfGrid.Style.CellPadding.All = 4;

			// Headers are upper-cased and no header style callback is given. Cells are
			// top-aligned; only the description column wraps by word, so fitted columns stay on
			// one line. The last column is right-aligned. Row 0 gets a 1-point accent underline;
			// other rows show no borders.
			PrintLineItems( pdfGrid, width, invoice, regularFont, true, null, ( row, column, descriptionColumnIndex, cell ) =>
			{
				cell.StringFormat.LineAlignment = PdfVerticalAlignment.Top;
				cell.StringFormat.NoClip = true;
				cell.StringFormat.WordWrap = column == descriptionColumnIndex ? PdfWordWrapType.Word : PdfWordWrapType.None;

				if( column == pdfGrid.Columns.Count - 1 )
				{
					cell.StringFormat.Alignment = PdfTextAlignment.Right;
				}

				if( row > 0 )
				{
					cell.Style.Borders.All = zeroWidthPen;
				}
				else
				{
					cell.Style.Borders.Right = cell.Style.Borders.Top = cell.Style.Borders.Left = zeroWidthPen;
					cell.Style.Borders.Bottom.Width = 1;
					cell.Style.Borders.Bottom.Brush = accentColorBrush;
				}
			} );

			// A grid with no columns (every item column hidden) is not drawn, and the layout
			// continues from the salutation.
			if( pdfGrid.Columns.Count > 0 )
				layoutResult = pdfGrid.Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + 15 ) );

			// Print totals
			PdfGrid totalsGrid = new PdfGrid { Style = { CellPadding = { Left = 8, Right = pdfGrid.Style.CellPadding.Right }, Font = regularFont } };
			// Two columns, title and right-aligned value; the right padding is copied from the
			// item grid, so the value column's right padding equals that of the grid above.
			totalsGrid.Columns.Add( 2 );
			totalsGrid.Columns[1].Format.Alignment = PdfTextAlignment.Right;

			foreach( var totalLine in invoice.TotalLines )
			{
				row = totalsGrid.Rows.Add();
				row.Cells[0].Value = totalLine.Title;
				row.Cells[1].Value = totalLine.Value_Formatted;

				// Only the grand-total line is bold.
				if( totalLine.Type == InvoiceTotalLineType.GrandTotal )
				{
					row.Style.Font = regularBoldFont;
				}

				foreach( PdfGridCell cell in row.Cells )
				{
					cell.Style.Borders.All = zeroWidthPen;
				}
			}

			// Right-aligned at the content width and shifted half a point further left, 20 below
			// the items.
			layoutResult = totalsGrid.Draw( layoutResult.Page,
				new PointF( width - MeasureWidth( totalsGrid ) - 0.5f, layoutResult.Bounds.Bottom + 20 ) );

			// Print payment terms
			if( !string.IsNullOrWhiteSpace( invoice.PaymentTermsFinal ) )
			{
				// Payment terms wrap at the full content width, 20 below the totals.
				layoutResult = new PdfTextElement( invoice.PaymentTermsFinal, regularFont ).Draw( layoutResult.Page,
					new RectangleF( 0, layoutResult.Bounds.Bottom + 20, width, 0 ) );
			}

			// The footer is drawn once into a template, then stamped onto each page of the copied
			// document.
			PdfTemplate footerTemplate = new PdfTemplate( width, footerHeight );

			if( footerElements.Length > 0 )
			{
				// Line on top of footer
				footerTemplate.Graphics.DrawLine( new PdfPen( accentColorBrush, 1f ), new PointF( 0, 1 ), new PointF( width, 1f ) );
			}

			for( int i = 0; i < footerElements.Length; i++ )
			{
				string element = footerElements[i];
				SizeF size = smallFont.MeasureString( element, segmentWidth );
				// Each block is centred in its segment: x = segment start + (segment width - text
				// width) / 2. Example: width 500, three blocks and a text 100 wide at i = 1 give
				// 166.7 + 33.3 = 200.
				float x = width / footerElements.Length * i + ( segmentWidth - size.Width ) / 2;
				footerTemplate.Graphics.DrawString( element, smallFont, PdfBrushes.Black, new RectangleF( x, 4, segmentWidth, size.Height ) );
			}

			if( Settings.PageNumbering == PageNumbering.Plain )
			{
				float textHeight = regularFont.MeasureString( pageNoText ).Height;
				// The composite field fills pageNoText from a page-number field and a page-count
				// field and is centred across the template's width.
				var pageNumbering = new PdfCompositeField( regularFont, pageNoText, new PdfPageNumberField( regularFont ), new PdfPageCountField( regularFont ) )
				{
					Bounds = new RectangleF( 0, 0, footerTemplate.GetBounds().Width, textHeight ),
					StringFormat = new PdfStringFormat { Alignment = PdfTextAlignment.Center }
				};
				pageNumbering.Draw( footerTemplate.Graphics, document.PageSettings.Margins.Left, document.PageSettings.Margins.Top + clientHeight + footerHeight - textHeight );
			}

			// Create new document with proper size and move pages to it to account for spacing between pages
			PdfDocument oldDocument = document;
			// The pages of the first document are copied onto a fresh zero-margin document, where
			// the footer can be drawn in what was the bottom margin.
			document = GetDocument();
			document.PageSettings.SetMargins( 0 );
			// From here clientHeight is the y of the old body's bottom on a zero-margin page: old
			// top margin plus old client height.
			clientHeight += oldDocument.PageSettings.Margins.Top;
			// Old content width plus twice the left margin; used to centre the link across the
			// page.
			width += oldDocument.PageSettings.Margins.Left * 2;
			foreach( PdfPage oldPage in oldDocument.Pages )
			{
				PdfPage newPage = document.Pages.Add();
				// Each old page, margins included, becomes a template drawn at the origin, so
				// every position is kept.
				oldPage.CreateTemplate().Draw( newPage.Graphics );
				// The footer goes at the old left margin, directly below the body area.
				footerTemplate.Draw( newPage.Graphics, new PointF( oldDocument.PageSettings.Margins.Left, clientHeight ) );
			}

			// If app is no pro version, add "created by subtotal" to first page
			if( !IsProVersion )
			{
				// Added only when IsProVersion is false: a web link in the small underlined accent
				// font.
				PdfTextWebLink link = new PdfTextWebLink
				{
					Text = "Created by SubTotal",
					Url = "https://subtotal.example",
					Font = smallUnderlineFont,
					Brush = accentColorBrush
				};
				SizeF linkSize = smallUnderlineFont.MeasureString( link.Text );
				// Centred horizontally, 8 points below the footer.
				PointF linkLocation = new PointF( ( width - linkSize.Width ) / 2, clientHeight + footerHeight + 8 );

				// The same link is drawn on every page of the new document.
				foreach( PdfPage page1 in document.Pages )
				{
					link.DrawTextWebLink( page1.Graphics, linkLocation );
				}
			}

			return document;
		}

		/// <summary>
		/// Layout 1: From and Client columns, a large heading, invoice fields, a tinted band behind
		/// the first page's top block, centred item columns with underlines, a three-column totals
		/// grid, and a footer with optional logo, headed text blocks and page numbers.
		/// </summary>
		private static PdfDocument CreateTemplate2( Invoice invoice, MemoryStream fontStream )
		{
			var color = ColorConverters.FromHex( MyCompany.Color );
			PdfSolidBrush accentColorBrush = new PdfSolidBrush( new PdfColor( color.R, color.G, color.B ) );
			// A second accent shade from ManipulateColor with 0.8, used only for the band on the
			// first page.
			var lightAccentColor = ManipulateColor( color, 0.8f );
			PdfSolidBrush lightAccentColorBrush = new PdfSolidBrush( new PdfColor( lightAccentColor.R, lightAccentColor.G, lightAccentColor.B ) );
			PdfTrueTypeFont smallFont = new PdfTrueTypeFont( fontStream, 8 );
			PdfTrueTypeFont footerFont = new PdfTrueTypeFont( fontStream, 8, PdfFontStyle.Bold );
			PdfTrueTypeFont regularFont = new PdfTrueTypeFont( fontStream, 10 );
			PdfTrueTypeFont regularBoldFont = new PdfTrueTypeFont( fontStream, 10, PdfFontStyle.Bold );
			PdfTrueTypeFont bigFont = new PdfTrueTypeFont( fontStream, 26, PdfFontStyle.Bold );
			PdfDocument document = GetDocument();

			float width = document.PageSettings.Width - document.PageSettings.Margins.Left -
			              document.PageSettings.Margins.Right;

			// Footer segments: Item1 is the heading, Item2 the text. The page-number entry has a
			// null heading and, when present, is always first at index 0.
			List<Tuple<string, string>> footerSegments = new List<Tuple<string, string>>();

			if( Settings.PageNumbering == PageNumbering.Plain )
			{
				footerSegments.Add( Tuple.Create<string, string>( null, pageNoText ) );
			}

			if( !string.IsNullOrWhiteSpace( MyCompany.ContactInfo ) )
			{
				footerSegments.Add( Tuple.Create( invoice.InvoiceType.ContactInformation, MyCompany.ContactInfo ) );
			}

			if( !string.IsNullOrWhiteSpace( MyCompany.PaymentInfo ) )
			{
				footerSegments.Add( Tuple.Create( invoice.InvoiceType.PaymentInformation, MyCompany.PaymentInfo ) );
			}

			uint logoWidth = 0;
			uint logoHeight = 0;
			uint footerMarginLeft = 0;
			const uint footerPadding = 10;
			// Height reserved above each segment's text for its heading: one bold 8-point line
			// plus 2.
			float headingHeight = footerFont.MeasureString( "X" ).Height + 2;
			PdfBitmap footerBitmap = null;
			byte[] footerLogo = MyCompany.Logo;
			if( footerLogo != null )
			{
				footerBitmap = new PdfBitmap( new MemoryStream( footerLogo ) );
				// Fits the footer logo to at most 100 wide and 40 high. Example: 300 x 60 gives
				// max(2.5 * 60 / 100 = 1.5, 300 / 100 = 3) = 3 and is drawn 100 x 20.
				double downscaling = Math.Max( 2.5 * footerBitmap.Height / LOGO_SIZE_SMALL, footerBitmap.Width / LOGO_SIZE_SMALL );
				logoHeight = ( uint ) ( footerBitmap.Height / downscaling );
				logoWidth = ( uint ) ( footerBitmap.Width / downscaling );
				// A 20-point gap between logo and text, only when a logo exists.
				footerMarginLeft = 20;
			}

			// Text width left after logo and gap, shared evenly by all segments; Math.Max avoids
			// dividing by zero when there are none. Example: 515 - 100 - 20 = 395, over 3 segments
			// about 131.7 each.
			float txtSegmentWidth = ( width - logoWidth - footerMarginLeft ) / Math.Max( 1, footerSegments.Count );
			// The footer is as tall as the logo or the tallest segment: the page-number entry
			// measures one line of pageNoText, and the others measure their wrapped text plus the
			// heading height.
			float footerHeight = Math.Max( logoHeight, footerSegments.Select( x => x.Item1 is null ? regularFont.MeasureString( pageNoText ).Height : smallFont.MeasureString( x.Item2, txtSegmentWidth ).Height + headingHeight ).DefaultIfEmpty( 0 ).Max() );
			if( footerHeight > 0 )
			{
				// 10 points of top padding; the logo and the segment headings are drawn at y 10.
				footerHeight += footerPadding;
			}

			// As in CreateTemplate1, growing the bottom margin before adding pages keeps the body
			// above the footer space.
			document.PageSettings.Margins.Bottom += footerHeight;

			PdfPage page = document.Pages.Add();
			float clientHeight = page.GetClientSize().Height;
			// From and Client labels share one line, left and right; right-aligned elements are
			// drawn with x at the content width, their right edge.
			PdfLayoutResult leftLayoutResult = new PdfTextElement( invoice.InvoiceType._From.ToUpper(), regularBoldFont, accentColorBrush )
				.Draw( page, new PointF( 0, 0 ) );
			PdfLayoutResult rightLayoutResult = new PdfTextElement( invoice.InvoiceType.Client.ToUpper(), regularBoldFont, null,
				accentColorBrush, new PdfStringFormat( PdfTextAlignment.Right ) ).Draw( page, new PointF( width, leftLayoutResult.Bounds.Top ) );
			// Company name and address go 2 below the From label, and the buyer block 2 below the
			// Client label.
			leftLayoutResult = new PdfTextElement( $"{MyCompany.Name}\n{MyCompany.Address}", regularFont ).Draw( page,
				new PointF( 0, leftLayoutResult.Bounds.Bottom + 2
				) );
			rightLayoutResult = new PdfTextElement( $"{invoice.BuyerName}\n{invoice.BuyerAddress}", regularFont, null, null, new PdfStringFormat
			{
				Alignment = PdfTextAlignment.Right
			} ).Draw( page, new PointF( width, rightLayoutResult.Bounds.Bottom + 2 ) );

			// The heading goes 40 below whichever address block ends lower.
			PdfLayoutResult layoutResult = new PdfTextElement( invoice.InvoiceType.Heading.ToUpper(), bigFont )
				.Draw( page, new PointF( 0, Math.Max( leftLayoutResult.Bounds.Bottom, rightLayoutResult.Bounds.Bottom ) + 40 ) );

			// Three field slots. With a due date, the right side shows invoice date then due date,
			// and the left shows the invoice number. Without one, the right shows invoice number
			// then invoice date, and the left slot gets empty strings.
			string firstInvoiceHeadingString = ( invoice.DueDate != null ? invoice.InvoiceType.InvoiceDate : invoice.InvoiceType.InvoiceNo ).ToUpper();
			string firstInvoiceString = invoice.DueDate != null ? invoice.InvoiceDateString : invoice.InvoiceNo;
			string secondInvoiceHeadingString = ( invoice.DueDate != null ? invoice.InvoiceType.DueDate : invoice.InvoiceType.InvoiceDate ).ToUpper();
			string secondInvoiceString = invoice.DueDate != null ? invoice.DueDateString : invoice.InvoiceDateString;
			string thirdInvoiceHeadingString = invoice.DueDate is null ? "" : invoice.InvoiceType.InvoiceNo.ToUpper();
			string thirdInvoiceString = invoice.DueDate is null ? "" : invoice.InvoiceNo;
			// The first slot's heading shares the big heading's top, right-aligned.
			layoutResult = new PdfTextElement( firstInvoiceHeadingString, regularBoldFont, null, accentColorBrush, new PdfStringFormat( PdfTextAlignment.Right ) )
				.Draw( page, new PointF( width, layoutResult.Bounds.Top ) );
			layoutResult = new PdfTextElement( firstInvoiceString, regularFont, null, null, new PdfStringFormat( PdfTextAlignment.Right ) )
				.Draw( page, new PointF( width, layoutResult.Bounds.Bottom + 2 ) );
			layoutResult = new PdfTextElement( secondInvoiceHeadingString, regularBoldFont, null, accentColorBrush, new PdfStringFormat( PdfTextAlignment.Right ) )
				.Draw( page, new PointF( width, layoutResult.Bounds.Bottom + 20 ) );
			// The third slot's heading goes on the left at the second heading's top; its result is
			// discarded, so layoutResult stays on the second heading.
			new PdfTextElement( thirdInvoiceHeadingString, regularBoldFont, null, accentColorBrush, new PdfStringFormat( PdfTextAlignment.Left ) )
				.Draw( page, new PointF( 0, layoutResult.Bounds.Top ) );
			// The second value is drawn under the second heading and its result discarded, so the
			// third value below shares the same baseline position on the left.
			new PdfTextElement( secondInvoiceString, regularFont, null, null, new PdfStringFormat( PdfTextAlignment.Right ) )
				.Draw( page, new PointF( width, layoutResult.Bounds.Bottom + 2 ) );
			layoutResult = new PdfTextElement( thirdInvoiceString, regularFont, null, null, new PdfStringFormat( PdfTextAlignment.Left ) )
				.Draw( page, new PointF( 0, layoutResult.Bounds.Bottom + 2 ) );

			int salutationDistanceToBottom = 30;
			// Bottom of the tinted band: the fields' bottom plus the top margin, since the band is
			// drawn on the zero-margin copy, plus 30.
			float finalBottom = layoutResult.Bounds.Bottom + document.PageSettings.Margins.Top + salutationDistanceToBottom;

			if( !string.IsNullOrWhiteSpace( invoice.SalutationFinal ) )
			{
				// With a salutation, it starts 60 below the fields; without one, an empty result
				// 30 below the fields gives the grid its starting point.
				layoutResult = new PdfTextElement( invoice.SalutationFinal, regularFont ).Draw( layoutResult.Page,
					new RectangleF( 0, layoutResult.Bounds.Bottom + salutationDistanceToBottom * 2, width, 0 ) );
			}
			else
			{
				layoutResult = new PdfLayoutResult( page, new RectangleF( 0, layoutResult.Bounds.Bottom + salutationDistanceToBottom, width, 0 ) );
			}

			// Print items
			PdfGrid pdfGrid = new PdfGrid { Style = { Font = regularFont } };
			// Ten points of padding on every side of each item cell.
			pdfGrid.Style.CellPadding.All = 10;
			// Header text is upper-cased, bold and accent-coloured. The description is
			// left-aligned and word-wrapped; other columns are centred and unwrapped. Only bottom
			// borders show: 1 point under the header, 0.5 under items.
			PrintLineItems( pdfGrid, width, invoice, regularFont, true, headerRowStyle =>
			{
				headerRowStyle.Font = regularBoldFont;
				headerRowStyle.TextBrush = accentColorBrush;
			}, ( row, column, descriptionColumnIndex, cell ) =>
			{
				cell.StringFormat.NoClip = true;
				cell.StringFormat.WordWrap = column == descriptionColumnIndex ? PdfWordWrapType.Word : PdfWordWrapType.None;
				cell.StringFormat.Alignment = column == descriptionColumnIndex ? PdfTextAlignment.Left : PdfTextAlignment.Center;
				cell.Style.Borders.Right = cell.Style.Borders.Top = cell.Style.Borders.Left = zeroWidthPen;
				cell.Style.Borders.Bottom.Width = row == 0 ? 1 : .5f;
			} );

			// Skipped when no item column is shown; the totals then follow the salutation.
			if( pdfGrid.Columns.Count > 0 )
				layoutResult = pdfGrid.Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + salutationDistanceToBottom ) );

			// Print totals
			var totalsGrid = new PdfGrid { Style = { CellPadding = pdfGrid.Style.CellPadding, Font = regularFont } };
			// Three columns: the upper-cased accent title, an empty middle column that takes up
			// the spare width, and the value.
			totalsGrid.Columns.Add( 3 );

			foreach( var totalLine in invoice.TotalLines )
			{
				var row = totalsGrid.Rows.Add();
				row.Cells[0].Value = totalLine.Title.ToUpper();
				row.Cells[2].Value = totalLine.Value_Formatted;

				row.Cells[0].Style.Font = regularBoldFont;
				row.Cells[0].Style.TextBrush = accentColorBrush;

				if( totalLine.Type == InvoiceTotalLineType.GrandTotal )
				{
					row.Cells[2].Style.Font = regularBoldFont;
				}
			}

			// Every cell is centred with only a bottom rule: 1 point on the last row and 0.5 above
			// it.
			IterateGrid( totalsGrid, ( r, c, cell ) =>
			{
				cell.StringFormat.Alignment = PdfTextAlignment.Center;
				cell.Style.Borders.Right = cell.Style.Borders.Top = cell.Style.Borders.Left = zeroWidthPen;
				cell.Style.Borders.Bottom.Width = r == totalsGrid.Rows.Count - 1 ? 1 : .5f;
			} );

			// -1 matches no column, so all three columns are fitted to content; the empty middle
			// one gets its padding only.
			AutoFitColumns( totalsGrid, -1 );

			// The target width is half the width of the last drawn element when an item grid was
			// drawn, or its full width when none was.
			var wantTotalsGridWidth = pdfGrid.Columns.Count == 0
				? layoutResult.Bounds.Width
				: layoutResult.Bounds.Width / 2;

			if( invoice.ShowLineTotal )
			{
				// When line totals are shown, the value column widens to at least the item grid's
				// last column, but is capped so title plus value fit the target. ShowLineTotal
				// guarantees the item grid has that column. Example: target 250, title 90, value
				// 60 and line-total column 80 give min(160, 80) = 80.
				totalsGrid.Columns[2].Width = Math.Min( wantTotalsGridWidth - totalsGrid.Columns[0].Width,
					Math.Max( totalsGrid.Columns[2].Width, pdfGrid.Columns[pdfGrid.Columns.Count - 1].Width ) );
			}

			// The middle column takes the remaining width, floored at 0. Example: 250 - (90 + 80)
			// = 80; if title and value exceed the target, it gets 0.
			totalsGrid.Columns[1].Width = wantTotalsGridWidth - Math.Min( wantTotalsGridWidth, totalsGrid.Columns[0].Width + totalsGrid.Columns[2].Width );

			var actualTotalGridWidth = totalsGrid.Columns.Cast<PdfGridColumn>().Sum( x => x.Width );
			// Right-aligned at the content width, half a point further left, directly under the
			// previous element.
			layoutResult = totalsGrid.Draw( layoutResult.Page, new PointF( width - actualTotalGridWidth - 0.5f, layoutResult.Bounds.Bottom ) );

			// Print payment terms
			if( !string.IsNullOrWhiteSpace( invoice.PaymentTermsFinal ) )
			{
				// An upper-cased accent label, with the terms 2 points below it at full width.
				layoutResult = new PdfTextElement( invoice.InvoiceType.PaymentTerms.ToUpper(), regularBoldFont, accentColorBrush ).Draw( layoutResult.Page,
					new PointF( 0, layoutResult.Bounds.Bottom + 20 ) );
				layoutResult = new PdfTextElement( invoice.PaymentTermsFinal, regularFont ).Draw( layoutResult.Page,
					new RectangleF( 0, layoutResult.Bounds.Bottom + 2, width, 0 ) );
			}

			// The footer template is stamped onto each copied page below the body.
			PdfTemplate footerTemplate = new PdfTemplate( width, footerHeight );

			// Draw logo
			if( footerBitmap != null )
			{
				footerTemplate.Graphics.DrawImage( footerBitmap, new RectangleF( 0, footerPadding, logoWidth, logoHeight ) );
			}

			// With page numbers on, index 0 is the number entry, drawn separately below, so text
			// segments start at 1 but keep slot i for their x. Without numbering, text segments
			// start at slot 0.
			for( int i = Settings.PageNumbering == PageNumbering.Plain ? 1 : 0; i < footerSegments.Count; i++ )
			{
				var segment = footerSegments[i];
				SizeF size = smallFont.MeasureString( segment.Item2, txtSegmentWidth );
				// The heading and the text share one x: the start of the segment after logo and
				// gap, plus the centring offset from the text's measured width.
				var xHeadLine = logoWidth + footerMarginLeft + txtSegmentWidth * i + ( txtSegmentWidth - size.Width ) / 2;
				new PdfTextElement( segment.Item1, footerFont, accentColorBrush ).Draw( footerTemplate.Graphics, new PointF( xHeadLine, footerPadding ) );
				footerTemplate.Graphics.DrawString( segment.Item2, smallFont, PdfBrushes.Black, new RectangleF( xHeadLine, footerPadding + headingHeight, size.Width, size.Height ) );
			}

			if( Settings.PageNumbering == PageNumbering.Plain )
			{
				var textHeight = regularFont.MeasureString( pageNoText ).Height;
				// Vertical position: top margin plus body height plus padding, then half of the
				// footer height left over after padding and one text line.
				float footerTop = document.PageSettings.Margins.Top + clientHeight + footerPadding + ( footerHeight - footerPadding - textHeight ) / 2;
				// Horizontally the number takes slot 0 of the text segments, to the right of the
				// logo and gap.
				float footerLeft = document.PageSettings.Margins.Left + logoWidth + footerMarginLeft;
				var footerPageNumbering = new PdfCompositeField( regularFont, pageNoText, new PdfPageNumberField( regularFont ), new PdfPageCountField( regularFont ) )
				{
					Bounds = new RectangleF( 0, 0, txtSegmentWidth, textHeight ),
					StringFormat = new PdfStringFormat { Alignment = PdfTextAlignment.Center }
				};
				footerPageNumbering.Draw( footerTemplate.Graphics, footerLeft, footerTop );
			}

			// Create new document with proper size and move pages to it to account for spacing between pages
			PdfDocument oldDocument = document;
			document = GetDocument();
			document.PageSettings.SetMargins( 0 );
			// clientHeight becomes the y of the old body's bottom on the zero-margin page.
			clientHeight += oldDocument.PageSettings.Margins.Top;

			foreach( PdfPage oldPage in oldDocument.Pages )
			{
				PdfPage newPage = document.Pages.Add();
				// The band is drawn before the page content, so it sits behind the first page's
				// top block; later pages get none.
				if( document.Pages.Count == 1 )
				{
					newPage.Graphics.DrawRectangle( lightAccentColorBrush, 0, 0, document.PageSettings.Width, finalBottom );
				}
				oldPage.CreateTemplate().Draw( newPage.Graphics );
				footerTemplate.Draw( newPage.Graphics,
					new PointF( oldDocument.PageSettings.Margins.Left, clientHeight ) );
			}

			return document;
		}

		/// <summary>
		/// Layout 3: a narrow left column stacking logo, sender, recipient, number, dates and
		/// company info, and a right side with heading, salutation, payment terms, items and
		/// totals. No footer margin or page copy is used; page numbers are drawn onto each page at
		/// the end.
		/// </summary>
		private static PdfDocument CreateTemplate4( Invoice invoice, MemoryStream fontStream )
		{
			var color = ColorConverters.FromHex( MyCompany.Color );
			PdfSolidBrush accentColorBrush = new PdfSolidBrush( new PdfColor( color.R, color.G, color.B ) );
			PdfTrueTypeFont companyNameFont = new PdfTrueTypeFont( fontStream, 11 );
			PdfTrueTypeFont regularFont = new PdfTrueTypeFont( fontStream, 9 );
			PdfTrueTypeFont regularBoldFont = new PdfTrueTypeFont( fontStream, 9, PdfFontStyle.Bold );
			PdfTrueTypeFont bigFont = new PdfTrueTypeFont( fontStream, 20, PdfFontStyle.Bold );
			PdfDocument document = GetDocument();
			PdfPage page = document.Pages.Add();
			// Client width of the first page with the standard margins; no footer space is
			// reserved here.
			float width = page.GetClientSize().Width;
			var defaultLayout = new PdfLayoutFormat();

			const int verticalSpacing = 40;
			// The left column is width / 3.4, e.g. about 151 of 515.
			float layoutWidth = width / 3.4f;
			// Logo at the top left at y 10; its result, or without a logo the zero-height start
			// rectangle, gives the column's starting point.
			var layoutResult = InsertLogo( page, new PdfLayoutResult( page, new RectangleF( 0, 10, layoutWidth, 0 ) ), true );

			// Original sender's address
			layoutResult = new PdfTextElement( invoice.InvoiceType._From, regularFont, accentColorBrush ).Draw( page, new PointF( 0, layoutResult.Bounds.Bottom + ( MyCompany.Logo is null ? 0 : 12 ) ),
				layoutWidth, defaultLayout );
			// overFlowHack is the accent brush when the From label was drawn with zero height and
			// null otherwise; the company name and address are drawn with it.
			PdfSolidBrush overFlowHack = layoutResult.Bounds.Height == 0 ? accentColorBrush : null;
			// Each value sits 4 below its label, or right at the label's bottom when the label has
			// zero height; every label and value pair below repeats this rule, with pairs 40
			// apart.
			layoutResult = new PdfTextElement( MyCompany.Name.Trim(), companyNameFont, overFlowHack ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + ( layoutResult.Bounds.Height == 0 ? 0 : 4 ) ),
				layoutWidth, defaultLayout );
			layoutResult = new PdfTextElement( MyCompany.Address.Trim(), companyNameFont, overFlowHack ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom ),
				layoutWidth, defaultLayout );

			// Recipient's address
			layoutResult = new PdfTextElement( invoice.InvoiceType.Client, regularFont, accentColorBrush ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + verticalSpacing ),
				layoutWidth, defaultLayout );
			layoutResult = new PdfTextElement( invoice.BuyerName + "\n" + invoice.BuyerAddress, companyNameFont ).Draw( layoutResult.Page,
				new PointF( 0, layoutResult.Bounds.Bottom + ( layoutResult.Bounds.Height == 0 ? 0 : 4 ) ), layoutWidth, defaultLayout );

			// Invoice number
			layoutResult = new PdfTextElement( invoice.InvoiceType.InvoiceNo, regularFont, accentColorBrush ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + verticalSpacing ),
				layoutWidth, defaultLayout );
			layoutResult = new PdfTextElement( invoice.InvoiceNo, companyNameFont ).Draw( layoutResult.Page,
				new PointF( 0, layoutResult.Bounds.Bottom + ( layoutResult.Bounds.Height == 0 ? 0 : 4 ) ), layoutWidth, defaultLayout );

			// Date
			layoutResult = new PdfTextElement( invoice.InvoiceType.InvoiceDate, regularFont, accentColorBrush ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + verticalSpacing ),
				layoutWidth, defaultLayout );
			layoutResult = new PdfTextElement( invoice.InvoiceDateString, companyNameFont ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + ( layoutResult.Bounds.Height == 0 ? 0 : 4 ) ),
				layoutWidth, defaultLayout );

			// Due date (optional)
			if( invoice.DueDate != null )
			{
				layoutResult = new PdfTextElement( invoice.InvoiceType.DueDate, regularFont, accentColorBrush ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + verticalSpacing ),
					layoutWidth, defaultLayout );
				layoutResult = new PdfTextElement( invoice.DueDateString, companyNameFont ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + ( layoutResult.Bounds.Height == 0 ? 0 : 4 ) ),
					layoutWidth, defaultLayout );
			}

			// Payment information
			if( !string.IsNullOrWhiteSpace( MyCompany.PaymentInfo ) )
			{
				layoutResult = new PdfTextElement( invoice.InvoiceType.PaymentInformation, regularFont, accentColorBrush ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + verticalSpacing ),
					layoutWidth, defaultLayout );
				layoutResult = new PdfTextElement( MyCompany.PaymentInfo, regularFont ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + ( layoutResult.Bounds.Height == 0 ? 0 : 4 ) ),
					layoutWidth, defaultLayout );
			}

			// Contact information
			if( !string.IsNullOrWhiteSpace( MyCompany.ContactInfo ) )
			{
				layoutResult = new PdfTextElement( invoice.InvoiceType.ContactInformation, regularFont, accentColorBrush ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + verticalSpacing ),
					layoutWidth, defaultLayout );
				layoutResult = new PdfTextElement( MyCompany.ContactInfo, regularFont ).Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + ( layoutResult.Bounds.Height == 0 ? 0 : 4 ) ),
					layoutWidth, defaultLayout );
			}

			// Right side of page
			layoutWidth = width - layoutWidth - 30;

			// Heading
			layoutResult = new PdfTextElement( invoice.InvoiceType.Heading, bigFont, accentColorBrush ).Draw( page,
				new PointF( width - layoutWidth, 10 ) );

			// Getting ready for first line item, so draw salutation and payment terms, if available
			if( !string.IsNullOrWhiteSpace( invoice.SalutationFinal ) )
			{
				// The salutation lines up with the heading's left edge, 40 below it, and wraps at
				// the right side's width.
				var location = new PointF( layoutResult.Bounds.Left, layoutResult.Bounds.Bottom + 40 );
				layoutResult = new PdfTextElement( invoice.SalutationFinal, regularFont ).Draw( layoutResult.Page, location, layoutWidth, defaultLayout );
			}
			else
			{
				// Without a salutation, an empty result 20 below the heading keeps the heading's
				// left edge for what follows.
				layoutResult = new PdfLayoutResult( page, new RectangleF( layoutResult.Bounds.Left, layoutResult.Bounds.Bottom + 20, width, 0 ) );
			}

			if( !string.IsNullOrWhiteSpace( invoice.PaymentTermsFinal ) )
			{
				var location = new PointF( layoutResult.Bounds.Left, layoutResult.Bounds.Bottom + 20 );
				var paymentTermsText = new PdfTextElement( invoice.PaymentTermsFinal, regularFont );
				// A label that is not blank is drawn first at the same spot, and its width plus 2
				// becomes the paragraph indent, so the first line of the terms starts right after
				// the label.
				if( !string.IsNullOrWhiteSpace( invoice.InvoiceType.PaymentTerms ) )
				{
					paymentTermsText.StringFormat = new PdfStringFormat
					{
						ParagraphIndent = new PdfTextElement( invoice.InvoiceType.PaymentTerms + ":", regularFont, accentColorBrush ).Draw( page, location ).Bounds.Width + 2, EnableNewLineIndent = false
					};
				}

				// The terms wrap at the right side's width.
				layoutResult = paymentTermsText.Draw( page, location, layoutWidth, defaultLayout );
			}

			// Print line items and totals
			var pdfGrid = new PdfGrid { Style = { Font = regularFont } };
			pdfGrid.Style.CellPadding.All = 6;
			// Six points left and right, 10 points top and bottom.
			pdfGrid.Style.CellPadding.Top = pdfGrid.Style.CellPadding.Bottom = 10;

			// The width for nested description grids runs from the right side's left edge to the
			// page's right edge. Headers are not upper-cased and use accent text.
			PrintLineItems( pdfGrid, width - layoutResult.Bounds.Left, invoice, regularFont, false, headerStyle =>
			 {
				 headerStyle.TextBrush = accentColorBrush;
			 }, ( row, column, descriptionColumnIndex, cell ) =>
			 {
				 cell.StringFormat.NoClip = true;
				 cell.StringFormat.WordWrap = column == descriptionColumnIndex ? PdfWordWrapType.Word : PdfWordWrapType.None;
				 cell.StringFormat.Alignment = column == descriptionColumnIndex ? PdfTextAlignment.Left : PdfTextAlignment.Center;
				 cell.StringFormat.LineAlignment = PdfVerticalAlignment.Middle;
				 // New accent pens for top and bottom: the top rule shows only on the header row
				 // (0.5), every row gets a 0.2 bottom rule, and the sides are hidden.
				 cell.Style.Borders.Top = new PdfPen( accentColorBrush );
				 cell.Style.Borders.Bottom = new PdfPen( accentColorBrush );
				 cell.Style.Borders.Left = cell.Style.Borders.Right = zeroWidthPen;
				 cell.Style.Borders.Top.Width = row == 0 ? .5f : 0;
				 cell.Style.Borders.Bottom.Width = .2f;
			 } );

			if( pdfGrid.Columns.Count > 0 )
				layoutResult = pdfGrid.Draw( layoutResult.Page, new PointF( layoutResult.Bounds.Left, layoutResult.Bounds.Bottom + 40 ) );

			// Print totals
			var totalsGrid = new PdfGrid { Style = { CellPadding = { All = 6 }, Font = regularFont } };
			// Title, empty middle column and value, sized as in CreateTemplate2.
			totalsGrid.Columns.Add( 3 );

			foreach( var totalLine in invoice.TotalLines )
			{
				var row = totalsGrid.Rows.Add();
				row.Cells[0].Value = totalLine.Title;
				row.Cells[2].Value = totalLine.Value_Formatted;

				if( totalLine.Type == InvoiceTotalLineType.GrandTotal )
				{
					row.Style.Font = regularBoldFont;
				}
			}

			IterateGrid( totalsGrid, ( r, c, cell ) =>
			{
				cell.StringFormat.Alignment = PdfTextAlignment.Center;
				// All borders first get a new accent pen, then sides and top are replaced by the
				// hidden pen, leaving an accent bottom rule: 0.5 on the last row, 0.2 above.
				cell.Style.Borders.All = new PdfPen( accentColorBrush );
				cell.Style.Borders.Right = cell.Style.Borders.Top = cell.Style.Borders.Left = zeroWidthPen;
				cell.Style.Borders.Bottom.Width = r == totalsGrid.Rows.Count - 1 ? .5f : .2f;
			} );

			// -1 matches no column, so all three columns are fitted to content.
			AutoFitColumns( totalsGrid, -1 );

			// Half the width of the last drawn element after an item grid, its full width
			// otherwise.
			var wantTotalsGridWidth = pdfGrid.Columns.Count == 0
				? layoutResult.Bounds.Width
				: layoutResult.Bounds.Width / 2;

			if( invoice.ShowLineTotal )
			{
				// Widened to the line-total column but capped so title plus value fit the target;
				// ShowLineTotal guarantees that column exists.
				totalsGrid.Columns[2].Width = Math.Min( wantTotalsGridWidth - totalsGrid.Columns[0].Width,
					Math.Max( totalsGrid.Columns[2].Width, pdfGrid.Columns[pdfGrid.Columns.Count - 1].Width ) );
			}

			// The middle column takes whatever is left of the target, never below 0.
			totalsGrid.Columns[1].Width = wantTotalsGridWidth - Math.Min( wantTotalsGridWidth, totalsGrid.Columns[0].Width + totalsGrid.Columns[2].Width );

			var actualTotalGridWidth = totalsGrid.Columns.Cast<PdfGridColumn>().Sum( x => x.Width );
			layoutResult = totalsGrid.Draw( layoutResult.Page, new PointF( width - actualTotalGridWidth - 0.5f, layoutResult.Bounds.Bottom ) );

			// Adding page numbers
			if( Settings.PageNumbering == PageNumbering.Plain )
			{
				// Client height of the first page, used for the number position on every page.
				float pageHeight = page.GetClientSize().Height;

				// Runs after all content is drawn, so Pages.Count is the final count. Example: the
				// second of three pages prints 2/3 at the left of the client area's bottom.
				for( int i = 0; i < document.PageCount; i++ )
				{
					var pageNumberText = string.Format( pageNoText, i + 1, document.Pages.Count );
					var textHeight = companyNameFont.MeasureString( pageNumberText ).Height;

					// The text's bottom meets the bottom of the client area.
					float pageNumberTop = pageHeight - textHeight;

					new PdfTextElement( pageNumberText, companyNameFont ).Draw( document.Pages[i].Graphics,
						new PointF( 0, pageNumberTop ) );
				}
			}

			return document;
		}

		/// <summary>
		/// Layout 2: logo at the top right, sender line and buyer on the left, contact details and
		/// dates on the right, the invoice number string as title, borderless items and totals, and
		/// payment info with page numbers in a footer.
		/// </summary>
		private static PdfDocument CreateTemplate3( Invoice invoice, MemoryStream fontStream )
		{
			// Load fonts
			PdfTrueTypeFont regularFont = new PdfTrueTypeFont( fontStream, 10 );
			PdfTrueTypeFont underlineFont = new PdfTrueTypeFont( fontStream, 10, PdfFontStyle.Underline );
			PdfTrueTypeFont regularBoldFont = new PdfTrueTypeFont( fontStream, 10, PdfFontStyle.Bold );
			PdfTrueTypeFont bigFont = new PdfTrueTypeFont( fontStream, 16, PdfFontStyle.Bold );

			// Create document
			PdfDocument document = GetDocument();
			float width = document.PageSettings.Width - document.PageSettings.Margins.Left -
						  document.PageSettings.Margins.Right;

			// Calculate footer height
			int footerMarginTop = 10;
			float footerHeight = 0;
			// Payment info is joined into one line with bullets after its label, and measured
			// wrapped at the full content width.
			string footerText = invoice.InvoiceType.PaymentInformation + ": " + MyCompany.PaymentInfo.Replace( "\n", " • " );
			SizeF textSize = regularFont.MeasureString( footerText, width );

			if( !string.IsNullOrWhiteSpace( MyCompany.PaymentInfo ) )
			{
				// The footer gets the text height only when payment info is not blank.
				footerHeight = textSize.Height;
			}

			if( Settings.PageNumbering == PageNumbering.Plain )
			{
				// Adds one page-number line plus 8 points of gap.
				footerHeight += 8 + regularFont.MeasureString( pageNoText ).Height;
			}

			if( footerHeight > 0 )
			{
				// Ten points of space above the payment line, only when the footer has content.
				footerHeight += footerMarginTop;
			}

			// As in the other footer layouts, this is done before adding pages so body content
			// stops above the footer.
			document.PageSettings.Margins.Bottom += footerHeight;

			// Make first page
			PdfPage page = document.Pages.Add();
			float clientHeight = page.GetClientSize().Height;
			// Logo at the top right at y 20; its result is ignored, and the sender line below
			// starts at a fixed y 100.
			InsertLogo( page, new PdfLayoutResult( page, new RectangleF( 0, 20, 0, 0 ) ) );

			// Sender and recipient
			PdfLayoutResult layoutResult = new PdfTextElement( $"{MyCompany.Name}\n{MyCompany.Address}".Trim().Replace( "\n", " • " ), underlineFont ).Draw( page, new PointF( 0, 100 ) );
			// The buyer block goes 8 below the underlined sender line.
			layoutResult = new PdfTextElement( $"{invoice.BuyerName}\n{invoice.BuyerAddress}", regularFont )
				.Draw( page, new PointF( 0, layoutResult.Bounds.Bottom + 8 ) );
			// Contact info is right-aligned directly below the buyer block, followed by the date
			// lines, also right-aligned.
			layoutResult = new PdfTextElement( MyCompany.ContactInfo, regularFont, null, null, new PdfStringFormat( PdfTextAlignment.Right ) )
				.Draw( page, new PointF( width, layoutResult.Bounds.Bottom ) );

			// AKA header
			layoutResult = new PdfTextElement( $"{invoice.InvoiceType.InvoiceDate}: {invoice.InvoiceDateString}", regularFont, null, null, new PdfStringFormat( PdfTextAlignment.Right ) )
				.Draw( page, new PointF( width, layoutResult.Bounds.Bottom ) );

			if( invoice.DueDate != null )
			{
				layoutResult = new PdfTextElement( $"{invoice.InvoiceType.DueDate}: {invoice.DueDateString}", regularFont, null, null, new PdfStringFormat( PdfTextAlignment.Right ) )
					.Draw( page, new PointF( width, layoutResult.Bounds.Bottom ) );
			}

			// The invoice number string in the big font, 30 below.
			layoutResult = new PdfTextElement( $"{invoice.InvoiceNoString}", bigFont )
				.Draw( page, new PointF( 0, layoutResult.Bounds.Bottom + 30 ) );

			// Salutation
			if( !string.IsNullOrWhiteSpace( invoice.SalutationFinal ) )
			{
				layoutResult = new PdfTextElement( invoice.SalutationFinal, regularFont ).Draw( layoutResult.Page,
					new RectangleF( 0, layoutResult.Bounds.Bottom + 20, width, 0 ) );
			}

			// Print line items and totals
			var pdfGrid = new PdfGrid { Style = { Font = regularFont } };
			pdfGrid.Style.CellPadding.All = 4;
			// Headers are not upper-cased; they are bold through the header row style.
			PrintLineItems( pdfGrid, width, invoice, regularFont, false, headerStyle =>
{
	headerStyle.Font = regularBoldFont;
}, ( row, column, descriptionColumnIndex, cell ) =>
			{
				// Apply alignment
				if( column > descriptionColumnIndex || ( descriptionColumnIndex == null && column > 0 ) )
				{
					cell.StringFormat.Alignment = PdfTextAlignment.Right;
				}

				// Wrap width
				cell.StringFormat.NoClip = true;
				cell.StringFormat.WordWrap = column == descriptionColumnIndex ? PdfWordWrapType.Word : PdfWordWrapType.None;

				// Make everything invisible
				cell.Style.Borders.All = zeroWidthPen;
			} );

			if( pdfGrid.Columns.Count > 0 )
				layoutResult = pdfGrid.Draw( layoutResult.Page, new PointF( 0, layoutResult.Bounds.Bottom + 10 ) );

			// Totals
			var totalsGrid = new PdfGrid { Style = { CellPadding = pdfGrid.Style.CellPadding } };
			// Totals rows get 1 point of vertical padding, tighter than the item rows.
			totalsGrid.Style.CellPadding.Top = totalsGrid.Style.CellPadding.Bottom = 1;
			totalsGrid.Style.Font = regularFont;
			totalsGrid.Columns.Add( 2 );
			totalsGrid.Columns[1].Format.Alignment = PdfTextAlignment.Right;

			foreach( var totalLine in invoice.TotalLines )
			{
				var row = totalsGrid.Rows.Add();
				row.Cells[0].Value = totalLine.Title;
				row.Cells[1].Value = totalLine.Value_Formatted;

				if( totalLine.Type == InvoiceTotalLineType.GrandTotal )
				{
					row.Style.Font = regularBoldFont;
				}

				foreach( PdfGridCell cell in row.Cells )
				{
					cell.Style.Borders.All = zeroWidthPen;
				}
			}

			// Right-aligned at the content width, half a point further left, 20 below the items.
			layoutResult = totalsGrid.Draw( layoutResult.Page,
				new PointF( width - MeasureWidth( totalsGrid ) - 0.5f, layoutResult.Bounds.Bottom + 20 ) );

			// Payment terms
			if( !string.IsNullOrWhiteSpace( invoice.PaymentTermsFinal ) )
			{
				layoutResult = new PdfTextElement( invoice.PaymentTermsFinal, regularFont ).Draw( layoutResult.Page,
					new RectangleF( 0, layoutResult.Bounds.Bottom + 20, width, 0 ) );
			}

			// Footer
			var footerTemplate = new PdfTemplate( width, footerHeight );

			if( !string.IsNullOrWhiteSpace( MyCompany.PaymentInfo ) )
			{
				// Centred: x = (width - text width) / 2, 10 below the template's top.
				var rect = new RectangleF( ( width - textSize.Width ) / 2, footerMarginTop, textSize.Width,
					textSize.Height );
				var format = new PdfStringFormat { Alignment = PdfTextAlignment.Center };
				footerTemplate.Graphics.DrawString( footerText, regularFont, PdfBrushes.Black, rect, format );
			}

			if( Settings.PageNumbering == PageNumbering.Plain )
			{
				var textHeight = regularFont.MeasureString( pageNoText ).Height;
				// The y used is top margin plus body height plus footer height minus one text
				// line.
				float pageNumbersTop = document.PageSettings.Margins.Top + clientHeight + footerHeight - textHeight;
				var pageNumbering = new PdfCompositeField( regularFont, pageNoText, new PdfPageNumberField( regularFont ), new PdfPageCountField( regularFont ) )
				{
					Bounds = new RectangleF( 0, 0, footerTemplate.GetBounds().Width, textHeight ),
					StringFormat = new PdfStringFormat { Alignment = PdfTextAlignment.Center }
				};
				pageNumbering.Draw( footerTemplate.Graphics, document.PageSettings.Margins.Left, pageNumbersTop );
			}

			// Create new document with proper size and move pages to it to account for spacing between pages
			PdfDocument oldDocument = document;
			// As in the other footer layouts, pages are copied onto a zero-margin document so the
			// footer can occupy the old bottom margin.
			document = GetDocument();
			document.PageSettings.SetMargins( 0 );
			// clientHeight becomes the y of the old body's bottom on the zero-margin page.
			clientHeight += oldDocument.PageSettings.Margins.Top;

			foreach( PdfPage oldPage in oldDocument.Pages )
			{
				PdfPage newPage = document.Pages.Add();
				// The old page, margins included, is drawn at the origin, and the footer directly
				// below its body.
				oldPage.CreateTemplate().Draw( newPage.Graphics );
				footerTemplate.Draw( newPage.Graphics,
					new PointF( oldDocument.PageSettings.Margins.Left, clientHeight ) );
			}

			return document;
		}
	}
}
