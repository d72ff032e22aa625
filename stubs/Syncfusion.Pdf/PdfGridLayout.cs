// Replacement of the Syncfusion PDF API on PDFsharp: the measuring, splitting and drawing of grid rows.
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Grid
{
	/// <summary>A row measured for given column widths (or a part of one split between pages).</summary>
	internal sealed class RowLayout
	{
		private readonly float[] widths;
		private readonly CellLayout[] cells;

		public RowLayout( PdfGrid grid, PdfGridRow row, float[] widths )
		{
			this.widths = widths;
			int count = Math.Min( widths.Length, row.Cells.Count );
			cells = new CellLayout[count];
			for( int i = 0; i < count; i++ )
				cells[i] = CellLayout.Create( grid, row, row.Cells[i], widths[i] );
			Height = MeasureHeight();
		}

		private RowLayout( float[] widths, CellLayout[] cells )
		{
			this.widths = widths;
			this.cells = cells;
			Height = MeasureHeight();
		}

		public float Height { get; }

		private float MeasureHeight() => cells.Length == 0 ? 0 : cells.Max( c => c.Content.Height + c.Padding.Top + c.Padding.Bottom );

		public void Draw( PdfGraphics graphics, float x, float y )
		{
			var ops = new List<GraphicsOp>();
			AppendOps( ops, x, y );
			ops.ForEach( graphics.Add );
		}

		public void AppendOps( List<GraphicsOp> ops, float x, float y )
		{
			float cellX = x;
			for( int i = 0; i < cells.Length; i++ )
			{
				cells[i].AppendOps( ops, cellX, y, widths[i], Height );
				cellX += widths[i];
			}
		}

		/// <summary>
		/// The part of the row that fits the height and the rest, split between lines of text and
		/// rows of nested grids. With force at least one line of each cell goes into the first
		/// part; without it, a first part with nothing in it is null. A rest with nothing in it is null.
		/// </summary>
		public (RowLayout head, RowLayout tail) Split( float maxHeight, bool force )
		{
			var heads = new CellLayout[cells.Length];
			var tails = new CellLayout[cells.Length];
			for( int i = 0; i < cells.Length; i++ )
			{
				CellLayout cell = cells[i];
				( CellContent head, CellContent tail ) = cell.Content.Split( maxHeight - cell.Padding.Top - cell.Padding.Bottom, force );
				heads[i] = cell.With( head );
				tails[i] = cell.With( tail );
			}

			RowLayout headRow = heads.Any( c => !c.Content.IsEmpty ) ? new RowLayout( widths, heads ) : null;
			RowLayout tailRow = tails.Any( c => !c.Content.IsEmpty ) ? new RowLayout( widths, tails ) : null;
			return headRow == null ? ( null, this ) : ( headRow, tailRow );
		}

		public bool IsEmpty => cells.All( c => c.Content.IsEmpty );
	}

	internal sealed class CellLayout
	{
		private CellLayout( PdfGridCell cell, PdfPaddings padding, CellContent content )
		{
			Cell = cell;
			Padding = padding;
			Content = content;
		}

		public PdfGridCell Cell { get; }
		public PdfPaddings Padding { get; }
		public CellContent Content { get; }

		public static CellLayout Create( PdfGrid grid, PdfGridRow row, PdfGridCell cell, float width )
		{
			PdfPaddings padding = cell.Style.CellPadding ?? grid.Style.CellPadding ?? new PdfPaddings();
			float contentWidth = Math.Max( 0, width - padding.Left - padding.Right );
			CellContent content;
			if( cell.Value is PdfGrid nested )
			{
				float[] nestedWidths = nested.LayoutColumns( contentWidth );
				content = new GridContent( nested.Rows.Select( r => new RowLayout( nested, r, nestedWidths ) ).ToList() );
			}
			else
			{
				PdfFont font = cell.Style.Font ?? row.Style.Font ?? grid.Style.Font
					?? throw new InvalidOperationException( "A grid cell has no font: set the grid's Style.Font." );
				PdfBrush brush = cell.Style.TextBrush ?? row.Style.TextBrush ?? PdfBrushes.Black;
				TextBlock block = TextLayout.Layout( cell.Value?.ToString(), font, contentWidth, cell.EffectiveFormat );
				content = new TextContent( block, brush, 0, block.Lines.Count, block.Lines.Count == 0 ? block.LineHeight : 0 );
			}

			return new CellLayout( cell, padding, content );
		}

		public CellLayout With( CellContent content ) => new CellLayout( Cell, Padding, content );

		public void AppendOps( List<GraphicsOp> ops, float x, float y, float width, float height )
		{
			var area = new RectangleF( x + Padding.Left, y + Padding.Top, width - Padding.Left - Padding.Right, height - Padding.Top - Padding.Bottom );
			PdfStringFormat format = Cell.EffectiveFormat;
			var contentOps = new List<GraphicsOp>();
			Content.AppendOps( contentOps, area, format );
			if( format.NoClip )
				ops.AddRange( contentOps );
			else
				ops.Add( new GroupOp( contentOps, 0, 0, new RectangleF( x, y, width, height ) ) );

			PdfBorders borders = Cell.Style.Borders;
			if( borders == null )
				return;
			AddBorder( ops, borders.Top, x, y, x + width, y );
			AddBorder( ops, borders.Bottom, x, y + height, x + width, y + height );
			AddBorder( ops, borders.Left, x, y, x, y + height );
			AddBorder( ops, borders.Right, x + width, y, x + width, y + height );
		}

		private static void AddBorder( List<GraphicsOp> ops, PdfPen pen, float x1, float y1, float x2, float y2 )
		{
			if( pen != null && pen.IsVisible )
				ops.Add( new LineOp( pen, x1, y1, x2, y2 ) );
		}
	}

	internal abstract class CellContent
	{
		public abstract float Height { get; }

		public abstract bool IsEmpty { get; }

		public abstract void AppendOps( List<GraphicsOp> ops, RectangleF area, PdfStringFormat format );

		/// <summary>The part that fits the height and the rest; with force the first part gets at least one line or row.</summary>
		public abstract (CellContent head, CellContent tail) Split( float maxHeight, bool force );
	}

	internal sealed class TextContent : CellContent
	{
		private readonly TextBlock block;
		private readonly PdfBrush brush;
		private readonly int from;
		private readonly int count;
		private readonly float minHeight;

		public TextContent( TextBlock block, PdfBrush brush, int from, int count, float minHeight )
		{
			this.block = block;
			this.brush = brush;
			this.from = from;
			this.count = count;
			this.minHeight = minHeight;
		}

		public override float Height => Math.Max( count * block.LineHeight, minHeight );

		public override bool IsEmpty => count == 0;

		public override void AppendOps( List<GraphicsOp> ops, RectangleF area, PdfStringFormat format )
		{
			float free = area.Height - count * block.LineHeight;
			float top = format.LineAlignment switch
			{
				PdfVerticalAlignment.Middle => area.Y + free / 2,
				PdfVerticalAlignment.Bottom => area.Y + free,
				_ => area.Y
			};
			ops.AddRange( block.CreateOps( brush, area.X, area.Width, top, from, count ) );
		}

		public override (CellContent head, CellContent tail) Split( float maxHeight, bool force )
		{
			int fit = (int) Math.Floor( maxHeight / block.LineHeight + 0.001 );
			if( fit <= 0 && force && count > 0 )
				fit = 1;
			fit = Math.Clamp( fit, 0, count );
			return ( new TextContent( block, brush, from, fit, 0 ), new TextContent( block, brush, from + fit, count - fit, 0 ) );
		}
	}

	internal sealed class GridContent : CellContent
	{
		private readonly List<RowLayout> rows;

		public GridContent( List<RowLayout> rows )
		{
			this.rows = rows;
		}

		public override float Height => rows.Sum( r => r.Height );

		public override bool IsEmpty => rows.All( r => r.IsEmpty );

		public override void AppendOps( List<GraphicsOp> ops, RectangleF area, PdfStringFormat format )
		{
			float y = area.Y;
			foreach( RowLayout row in rows )
			{
				row.AppendOps( ops, area.X, y );
				y += row.Height;
			}
		}

		public override (CellContent head, CellContent tail) Split( float maxHeight, bool force )
		{
			var head = new List<RowLayout>();
			float used = 0;
			int index = 0;
			while( index < rows.Count && used + rows[index].Height <= maxHeight + PdfGrid.GridTolerance )
			{
				used += rows[index].Height;
				head.Add( rows[index++] );
			}

			var tail = rows.Skip( index ).ToList();
			if( index < rows.Count )
			{
				// The next nested row is split too, so its first lines still fit.
				( RowLayout rowHead, RowLayout rowTail ) = rows[index].Split( maxHeight - used, force && head.Count == 0 );
				if( rowHead != null )
				{
					head.Add( rowHead );
					tail.RemoveAt( 0 );
					if( rowTail != null )
						tail.Insert( 0, rowTail );
				}
			}

			return ( new GridContent( head ), new GridContent( tail ) );
		}
	}
}
