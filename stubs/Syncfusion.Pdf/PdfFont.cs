// Replacement of the Syncfusion PDF API on PDFsharp: TrueType fonts from a stream, measured and drawn by PDFsharp.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics
{
	[Flags]
	public enum PdfFontStyle
	{
		Regular = 0,
		Bold = 1,
		Underline = 4
	}

	public abstract class PdfFont
	{
		private protected PdfFont( float size, PdfFontStyle style )
		{
			Size = size;
			Style = style;
		}

		public float Size { get; }

		internal PdfFontStyle Style { get; }

		/// <summary>The distance between the tops of two lines of text.</summary>
		internal float Height => (float) XFont.GetHeight();

		internal abstract XFont XFont { get; }

		/// <summary>The size of the text on lines broken only at its newlines.</summary>
		public SizeF MeasureString( string text )
		{
			return TextLayout.Layout( text, this, 0, new PdfStringFormat() ).Size;
		}

		/// <summary>The size of the text wrapped at words to fit the width.</summary>
		public SizeF MeasureString( string text, float width )
		{
			return TextLayout.Layout( text, this, width, new PdfStringFormat() ).Size;
		}

		/// <summary>The advance width of one line of text.</summary>
		internal float MeasureWidth( string line ) => line.Length == 0 ? 0 : FontRegistry.Measure( line, XFont );
	}

	/// <summary>
	/// A TrueType font read from a stream (from its start, whatever its position). Bold is
	/// simulated by PDFsharp when the face is regular; underline is drawn with the text.
	/// Data that is no TrueType font throws <see cref="PdfException" />.
	/// </summary>
	public class PdfTrueTypeFont : PdfFont
	{
		private readonly string familyName;
		private readonly XFont xFont;

		public PdfTrueTypeFont( Stream fontStream, float size ) : this( fontStream, size, PdfFontStyle.Regular )
		{
		}

		public PdfTrueTypeFont( Stream fontStream, float size, PdfFontStyle style )
			: this( FontRegistry.Register( ReadAll( fontStream ) ), size, style )
		{
		}

		/// <summary>The same face and style in another size.</summary>
		public PdfTrueTypeFont( PdfTrueTypeFont prototypeFont, float size )
			: this( ( prototypeFont ?? throw new ArgumentNullException( nameof( prototypeFont ) ) ).familyName, size, prototypeFont.Style )
		{
		}

		private PdfTrueTypeFont( string familyName, float size, PdfFontStyle style ) : base( size, style )
		{
			if( !( size > 0 ) )
				throw new ArgumentOutOfRangeException( nameof( size ), "The font size must be greater than zero." );
			this.familyName = familyName;
			var xStyle = XFontStyleEx.Regular;
			if( style.HasFlag( PdfFontStyle.Bold ) )
				xStyle |= XFontStyleEx.Bold;
			if( style.HasFlag( PdfFontStyle.Underline ) )
				xStyle |= XFontStyleEx.Underline;

			try
			{
				xFont = new XFont( familyName, size, xStyle, new XPdfFontOptions( PdfSharp.Pdf.PdfFontEncoding.Unicode ) );
				FontRegistry.Measure( "Ag", xFont );
			}
			catch( Exception e )
			{
				throw new PdfException( "The font could not be read: " + e.Message, e );
			}
		}

		internal override XFont XFont => xFont;

		private static byte[] ReadAll( Stream stream )
		{
			if( stream == null )
				throw new ArgumentNullException( nameof( stream ) );
			if( stream is MemoryStream memory )
				return memory.ToArray();
			if( stream.CanSeek )
				stream.Position = 0;
			using var copy = new MemoryStream();
			stream.CopyTo( copy );
			return copy.ToArray();
		}
	}

	/// <summary>
	/// Keeps the bytes of every font read, each under a family name made from its content, and
	/// serves them to PDFsharp as its font resolver.
	/// </summary>
	internal sealed class FontRegistry : IFontResolver
	{
		private static readonly ConcurrentDictionary<string, byte[]> fonts = new ConcurrentDictionary<string, byte[]>();
		private static readonly object measureLock = new object();
		private static XGraphics measureContext;

		static FontRegistry()
		{
			if( GlobalFontSettings.FontResolver is not FontRegistry )
				GlobalFontSettings.FontResolver = new FontRegistry();
		}

		/// <summary>Checks that the bytes are a TrueType font and returns the family name they are served by.</summary>
		internal static string Register( byte[] bytes )
		{
			string problem = CheckTrueType( bytes );
			if( problem != null )
				throw new PdfException( "The font could not be read: " + problem );
			string name = "TTF-" + Convert.ToHexString( SHA256.HashData( bytes ), 0, 12 );
			fonts.TryAdd( name, bytes );
			return name;
		}

		internal static float Measure( string text, XFont font )
		{
			lock( measureLock )
			{
				measureContext ??= XGraphics.CreateMeasureContext( new XSize( 2000, 2000 ), XGraphicsUnit.Point, XPageDirection.Downwards );
				return (float) measureContext.MeasureString( text, font ).Width;
			}
		}

		public FontResolverInfo ResolveTypeface( string familyName, bool bold, bool italic )
		{
			if( !fonts.ContainsKey( familyName ) )
				return null;
			var simulations = XStyleSimulations.None;
			if( bold )
				simulations |= XStyleSimulations.BoldSimulation;
			if( italic )
				simulations |= XStyleSimulations.ItalicSimulation;
			return new FontResolverInfo( familyName, simulations );
		}

		public byte[] GetFont( string faceName ) => fonts.TryGetValue( faceName, out byte[] bytes ) ? bytes : null;

		/// <summary>The reason the bytes are no TrueType font, or null when they are one.</summary>
		private static string CheckTrueType( byte[] data )
		{
			if( data.Length < 12 )
				return "the data is too short for a font.";
			uint version = ReadUInt32( data, 0 );
			if( version == 0x4F54544F ) // OTTO
				return "fonts with PostScript (CFF) outlines are not supported.";
			if( version != 0x00010000 && version != 0x74727565 ) // 1.0 or 'true'
				return "the data is not a TrueType font.";
			int tableCount = ( data[4] << 8 ) | data[5];
			if( 12 + tableCount * 16 > data.Length )
				return "the table directory is damaged.";
			var tables = new HashSet<string>();
			for( int i = 0; i < tableCount; i++ )
			{
				int entry = 12 + i * 16;
				string tag = System.Text.Encoding.ASCII.GetString( data, entry, 4 );
				long offset = ReadUInt32( data, entry + 8 );
				long length = ReadUInt32( data, entry + 12 );
				if( offset + length > data.Length )
					return $"the table '{tag}' lies outside the data.";
				tables.Add( tag );
			}

			foreach( string required in new[] { "cmap", "head", "hhea", "hmtx", "maxp", "loca", "glyf" } )
				if( !tables.Contains( required ) )
					return $"the table '{required}' is missing.";
			return null;
		}

		private static uint ReadUInt32( byte[] data, int offset ) =>
			(uint) ( data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3] );

		/// <summary>Makes sure the resolver is installed before PDFsharp resolves a font.</summary>
		internal static void EnsureInstalled()
		{
		}
	}
}
