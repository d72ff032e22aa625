// Replacement of the Syncfusion PDF API on PDFsharp: string formats and the breaking of text into lines.
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics
{
	public enum PdfTextAlignment
	{
		Left,
		Center,
		Right
	}

	public enum PdfVerticalAlignment
	{
		Top,
		Middle,
		Bottom
	}

	public enum PdfWordWrapType
	{
		/// <summary>Lines break only at newlines.</summary>
		None,

		/// <summary>Lines break between words, and inside a word too long for a line.</summary>
		Word
	}

	public class PdfStringFormat
	{
		public PdfStringFormat()
		{
		}

		public PdfStringFormat( PdfTextAlignment alignment )
		{
			Alignment = alignment;
		}

		public PdfTextAlignment Alignment { get; set; }

		public PdfVerticalAlignment LineAlignment { get; set; }

		public PdfWordWrapType WordWrap { get; set; } = PdfWordWrapType.Word;

		/// <summary>False clips the text to its layout rectangle.</summary>
		public bool NoClip { get; set; }

		/// <summary>How far the first line is indented.</summary>
		public float ParagraphIndent { get; set; }

		/// <summary>Whether the first line after each newline is indented too.</summary>
		public bool EnableNewLineIndent { get; set; } = true;

		internal PdfStringFormat Clone() => (PdfStringFormat) MemberwiseClone();
	}

	internal sealed class TextLine
	{
		public TextLine( string text, float width, float indent )
		{
			Text = text;
			Width = width;
			Indent = indent;
		}

		public string Text { get; }
		public float Width { get; }
		public float Indent { get; }
	}

	/// <summary>Text broken into lines of one font.</summary>
	internal sealed class TextBlock
	{
		public TextBlock( PdfFont font, PdfStringFormat format, List<TextLine> lines )
		{
			Font = font;
			Format = format;
			Lines = lines;
			LineHeight = font.Height;
		}

		public PdfFont Font { get; }
		public PdfStringFormat Format { get; }
		public List<TextLine> Lines { get; }
		public float LineHeight { get; }

		public float Width => Lines.Count == 0 ? 0 : Lines.Max( l => l.Indent + l.Width );
		public float Height => Lines.Count * LineHeight;
		public SizeF Size => new SizeF( Width, Height );

		/// <summary>
		/// Ops drawing lines from..from+count one below the other from top. With a box width the
		/// lines are aligned in the box starting at x; without one they start (left), end (right)
		/// or are centred at x.
		/// </summary>
		public List<GraphicsOp> CreateOps( PdfBrush brush, float x, float boxWidth, float top, int from, int count )
		{
			brush ??= PdfBrushes.Black;
			var ops = new List<GraphicsOp>();
			for( int i = 0; i < count; i++ )
			{
				TextLine line = Lines[from + i];
				if( line.Text.Length == 0 )
					continue;
				float lineX = Format.Alignment switch
				{
					PdfTextAlignment.Right => boxWidth > 0 ? x + boxWidth - line.Width : x - line.Width,
					PdfTextAlignment.Center => boxWidth > 0 ? x + ( boxWidth - line.Width ) / 2 : x - line.Width / 2,
					_ => x + line.Indent
				};
				ops.Add( new TextOp( line.Text, Font, brush, lineX, top + i * LineHeight ) );
			}

			return ops;
		}
	}

	internal static class TextLayout
	{
		private const float Tolerance = 0.01f;

		/// <summary>
		/// Breaks the text at its newlines and, when the width is above zero and the format wraps,
		/// between words so each line fits the width. Null or empty text has no lines.
		/// </summary>
		public static TextBlock Layout( string text, PdfFont font, float width, PdfStringFormat format )
		{
			var lines = new List<TextLine>();
			if( !string.IsNullOrEmpty( text ) )
			{
				bool wrap = width > 0 && format.WordWrap != PdfWordWrapType.None;
				string[] paragraphs = text.Replace( "\r\n", "\n" ).Replace( '\r', '\n' ).Split( '\n' );
				for( int p = 0; p < paragraphs.Length; p++ )
				{
					float indent = p == 0 || format.EnableNewLineIndent ? format.ParagraphIndent : 0;
					if( wrap )
						WrapParagraph( paragraphs[p], font, width, indent, lines );
					else
						lines.Add( MakeLine( paragraphs[p], font, indent ) );
				}
			}

			return new TextBlock( font, format, lines );
		}

		private static TextLine MakeLine( string text, PdfFont font, float indent )
		{
			text = text.TrimEnd();
			return new TextLine( text, font.MeasureWidth( text ), indent );
		}

		private static bool Fits( string text, PdfFont font, float width ) =>
			font.MeasureWidth( text.TrimEnd() ) <= width + Tolerance;

		private static void WrapParagraph( string paragraph, PdfFont font, float width, float indent, List<TextLine> lines )
		{
			string[] words = paragraph.Split( ' ' );
			int firstLine = lines.Count;
			string current = null;
			float currentIndent = indent;

			foreach( string word in words )
			{
				string candidate = current == null ? word : current + " " + word;
				if( Fits( candidate, font, width - currentIndent ) )
				{
					current = candidate;
					continue;
				}

				if( current != null && current.Trim().Length > 0 )
				{
					lines.Add( MakeLine( current, font, currentIndent ) );
					currentIndent = 0;
					current = null;
				}
				else if( current != null )
				{
					// Only spaces so far: they give way to the word.
					current = null;
				}

				// The word starts a line; a word wider than a line is broken between characters.
				string rest = word;
				while( rest.Length > 0 && !Fits( rest, font, width - currentIndent ) )
				{
					int take = 1;
					while( take < rest.Length && Fits( rest.Substring( 0, take + 1 ), font, width - currentIndent ) )
						take++;
					lines.Add( MakeLine( rest.Substring( 0, take ), font, currentIndent ) );
					currentIndent = 0;
					rest = rest.Substring( take );
				}

				current = rest.Length > 0 ? rest : null;
			}

			if( current != null || lines.Count == firstLine )
				lines.Add( MakeLine( current ?? "", font, currentIndent ) );
		}
	}
}
