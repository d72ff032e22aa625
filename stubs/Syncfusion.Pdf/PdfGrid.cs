// Replacement of the Syncfusion PDF API on PDFsharp: grids of rows, cells and columns, with nested grids, that flow onto new pages.
using System.Collections;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Grid
{
	/// <summary>
	/// A table. Columns without a set width share the width left on the page; rows that do not
	/// fit below go onto the next page, and a row taller than a page is split between lines.
	/// </summary>
	public class PdfGrid
	{
		public PdfGrid()
		{
			Columns = new PdfGridColumnCollection( this );
			Rows = new PdfGridRowCollection( this );
		}

		public PdfGridStyle Style { get; } = new PdfGridStyle();

		public PdfGridRowCollection Rows { get; }

		public PdfGridColumnCollection Columns { get; }

		/// <summary>Draws from the location on the page, going on onto the next pages.</summary>
		public PdfLayoutResult Draw( PdfPage page, PointF location )
		{
			if( page == null )
				throw new ArgumentNullException( nameof( page ) );
			float[] widths = LayoutColumns( page.GetClientSize().Width - location.X );
			float gridWidth = widths.Sum();
			var pending = new Queue<RowLayout>( Rows.Select( row => new RowLayout( this, row, widths ) ) );

			float y = location.Y;
			float pageTop = location.Y;
			while( pending.Count > 0 )
			{
				RowLayout row = pending.Peek();
				float bottom = page.GetClientSize().Height;
				if( y + row.Height <= bottom + GridTolerance )
				{
					row.Draw( page.Graphics, location.X, y );
					y += row.Height;
					pending.Dequeue();
					continue;
				}

				bool fitsOnEmptyPage = row.Height <= bottom + GridTolerance;
				if( fitsOnEmptyPage && y > 0 )
				{
					page = page.NextPage();
					y = pageTop = 0;
					continue;
				}

				// Taller than a page: what fits goes here, the rest onto the next page.
				( RowLayout head, RowLayout tail ) = row.Split( bottom - y, y <= 0 );
				if( head == null && y > 0 )
				{
					page = page.NextPage();
					y = pageTop = 0;
					continue;
				}

				pending.Dequeue();
				if( head == null )
				{
					// Nothing in it to split: it is drawn as it is.
					row.Draw( page.Graphics, location.X, y );
					y += row.Height;
					continue;
				}

				head.Draw( page.Graphics, location.X, y );
				y += head.Height;
				if( tail == null )
					continue;
				var rest = new Queue<RowLayout>();
				rest.Enqueue( tail );
				foreach( RowLayout r in pending )
					rest.Enqueue( r );
				pending = rest;
				page = page.NextPage();
				y = pageTop = 0;
			}

			return new PdfLayoutResult( page, new RectangleF( location.X, pageTop, gridWidth, y - pageTop ) );
		}

		internal const float GridTolerance = 0.01f;

		/// <summary>
		/// Column widths for the available width: set widths are kept, the others share what is
		/// left, and when the total is wider than the available width all are narrowed alike.
		/// </summary>
		internal float[] LayoutColumns( float availableWidth )
		{
			int count = Columns.Count;
			var widths = new float[count];
			float set = 0;
			int unset = 0;
			for( int i = 0; i < count; i++ )
			{
				if( Columns[i].IsWidthSet )
					set += widths[i] = Math.Max( 0, Columns[i].Width );
				else
					unset++;
			}

			float share = unset == 0 ? 0 : Math.Max( 0, availableWidth - set ) / unset;
			for( int i = 0; i < count; i++ )
				if( !Columns[i].IsWidthSet )
					widths[i] = share;

			float total = widths.Sum();
			if( availableWidth > 0 && total > availableWidth + GridTolerance )
				for( int i = 0; i < count; i++ )
					widths[i] *= availableWidth / total;

			for( int i = 0; i < count; i++ )
				Columns[i].LaidOutWidth = widths[i];
			return widths;
		}
	}

	public class PdfGridStyle
	{
		public PdfFont Font { get; set; }

		public PdfPaddings CellPadding { get; set; } = new PdfPaddings();
	}

	public class PdfGridRowStyle
	{
		public PdfFont Font { get; set; }

		public PdfBrush TextBrush { get; set; }
	}

	public class PdfGridCellStyle
	{
		public PdfFont Font { get; set; }

		public PdfBrush TextBrush { get; set; }

		/// <summary>Null: the grid's padding applies.</summary>
		public PdfPaddings CellPadding { get; set; }

		public PdfBorders Borders { get; } = new PdfBorders();
	}

	/// <summary>Space between a cell's edges and its content; half a point on each side by default.</summary>
	public class PdfPaddings
	{
		public PdfPaddings()
		{
			All = 0.5f;
		}

		public float Left { get; set; }
		public float Right { get; set; }
		public float Top { get; set; }
		public float Bottom { get; set; }

		public float All
		{
			set => Left = Right = Top = Bottom = value;
		}
	}

	/// <summary>The pens of a cell's four edges; each a black one-point pen of its own by default.</summary>
	public class PdfBorders
	{
		public PdfPen Left { get; set; } = new PdfPen( new PdfColor( 0, 0, 0 ), 1 );
		public PdfPen Right { get; set; } = new PdfPen( new PdfColor( 0, 0, 0 ), 1 );
		public PdfPen Top { get; set; } = new PdfPen( new PdfColor( 0, 0, 0 ), 1 );
		public PdfPen Bottom { get; set; } = new PdfPen( new PdfColor( 0, 0, 0 ), 1 );

		public PdfPen All
		{
			set => Left = Right = Top = Bottom = value;
		}
	}

	public class PdfGridColumn
	{
		private float width;

		internal PdfGridColumn()
		{
		}

		/// <summary>The set width, or until one is set the width of the last layout (0 before).</summary>
		public float Width
		{
			get => IsWidthSet ? width : LaidOutWidth;
			set
			{
				width = value;
				IsWidthSet = true;
			}
		}

		internal bool IsWidthSet { get; private set; }

		internal float LaidOutWidth { get; set; }

		/// <summary>The format of the column's cells that have none of their own.</summary>
		public PdfStringFormat Format { get; } = new PdfStringFormat();
	}

	public class PdfGridColumnCollection : IEnumerable<PdfGridColumn>
	{
		private readonly List<PdfGridColumn> columns = new List<PdfGridColumn>();
		private readonly PdfGrid grid;

		internal PdfGridColumnCollection( PdfGrid grid )
		{
			this.grid = grid;
		}

		public int Count => columns.Count;

		public PdfGridColumn this[ int index ] => columns[index];

		/// <summary>Adds columns, giving each existing row a cell for each.</summary>
		public void Add( int count )
		{
			for( int i = 0; i < count; i++ )
			{
				var column = new PdfGridColumn();
				columns.Add( column );
				foreach( PdfGridRow row in grid.Rows )
					row.Cells.Add( new PdfGridCell( column ) );
			}
		}

		public IEnumerator<PdfGridColumn> GetEnumerator() => columns.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class PdfGridRowCollection : IEnumerable<PdfGridRow>
	{
		private readonly List<PdfGridRow> rows = new List<PdfGridRow>();
		private readonly PdfGrid grid;

		internal PdfGridRowCollection( PdfGrid grid )
		{
			this.grid = grid;
		}

		public int Count => rows.Count;

		public PdfGridRow this[ int index ] => rows[index];

		/// <summary>Adds a row with a cell for each column.</summary>
		public PdfGridRow Add()
		{
			var row = new PdfGridRow();
			foreach( PdfGridColumn column in grid.Columns )
				row.Cells.Add( new PdfGridCell( column ) );
			rows.Add( row );
			return row;
		}

		public IEnumerator<PdfGridRow> GetEnumerator() => rows.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class PdfGridRow
	{
		internal PdfGridRow()
		{
		}

		public PdfGridCellCollection Cells { get; } = new PdfGridCellCollection();

		public PdfGridRowStyle Style { get; } = new PdfGridRowStyle();
	}

	public class PdfGridCellCollection : IEnumerable<PdfGridCell>
	{
		private readonly List<PdfGridCell> cells = new List<PdfGridCell>();

		internal PdfGridCellCollection()
		{
		}

		public int Count => cells.Count;

		public PdfGridCell this[ int index ] => cells[index];

		internal void Add( PdfGridCell cell ) => cells.Add( cell );

		public IEnumerator<PdfGridCell> GetEnumerator() => cells.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class PdfGridCell
	{
		private readonly PdfGridColumn column;
		private PdfStringFormat stringFormat;

		internal PdfGridCell( PdfGridColumn column )
		{
			this.column = column;
		}

		/// <summary>Text (anything but a grid is shown as its ToString()) or a nested <see cref="PdfGrid" />.</summary>
		public object Value { get; set; }

		public PdfGridCellStyle Style { get; } = new PdfGridCellStyle();

		/// <summary>The cell's own format; the first read starts it as a copy of the column's.</summary>
		public PdfStringFormat StringFormat => stringFormat ??= column.Format.Clone();

		internal PdfStringFormat EffectiveFormat => stringFormat ?? column.Format;
	}
}
