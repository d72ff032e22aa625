using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using MeltaRo;

namespace SubTotal;

/// <summary>
/// The PDF fonts for the font picker, each shown in its own typeface. Positions match
/// <see cref="PdfGenerator.Fonts"/>, as the list is never filtered.
/// </summary>
internal sealed class FontAdapter : NoFilterArrayAdapter
{
    public FontAdapter(Context context) : base(context, PdfGenerator.Fonts.ToList())
    {
    }

    public override View GetView(int position, View convertView, ViewGroup parent)
    {
        View view = base.GetView(position, convertView, parent);
        // Each font is an asset named after it, as in the picker itself.
        if (view is TextView text) text.Typeface = Typeface.CreateFromAsset(Context.Assets, PdfGenerator.Fonts[position] + ".ttf");
        return view;
    }
}
