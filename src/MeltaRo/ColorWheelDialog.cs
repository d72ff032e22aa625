/*
 * Shows a color picker as a Material alert dialog: a preview card on top, a color wheel, then a
 * gradient seek bar. The starting color comes from the saved instance state if present, otherwise
 * from the hex string in the fragment arguments. Wheel changes repaint the preview and set the
 * seek bar's end color; seek bar changes repaint the preview and store the result in the color
 * field. Pressing OK sends that field, as hex, together with the mode argument, to the listener.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Google.Android.Material.Card;
using Google.Android.Material.Tabs;

using static MeltaRo.Tools;

namespace MeltaRo
{
	internal sealed class ColorWheelDialog : AndroidX.Fragment.App.DialogFragment
	{
		private IOnColorSelectedListener listener;
		private Color color;
		private const string MODE_KEY = "mode";
		private const string TITLE_RESOURCE_ID = "title_id";
		private const string SELECTED_COLOR_KEY = "selected_color";

		public static ColorWheelDialog NewInstance(string mode, string colorHex, int titleResourceId)
		{
			// The bundle holds exactly the three arguments OnCreateDialog reads back; a null hex
			// falls back to white so ParseColor always gets a value.
			var bundle = new Bundle(3);
			bundle.PutInt(TITLE_RESOURCE_ID, titleResourceId);
			bundle.PutString(MODE_KEY, mode);
			bundle.PutString(SELECTED_COLOR_KEY, colorHex ?? "#FFFFFF");

			return new ColorWheelDialog { Arguments = bundle };
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var parentLayout = new LinearLayout(Activity)
			{
				Orientation = Orientation.Vertical,
				LayoutParameters = new(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
			};

			int paddingHor = 24f.DpToPxRounded();
			int paddingVer = 16f.DpToPxRounded();

			var preview = new MaterialCardView(Activity)
			{
				StrokeWidth = 0
			};
			var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 40f.DpToPxRounded());
			layoutParams.SetMargins(paddingHor, paddingVer);
			parentLayout.AddView(preview, layoutParams);

			var cw = new ColorWheel(Activity);
			cw.SetPadding(paddingHor, 0);
			var cwParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			parentLayout.AddView(cw, cwParams);

			var sb = new GradientSeekBar(Activity);
			var sbParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			sbParams.SetMargins(paddingHor, paddingVer, paddingHor, 0);
			parentLayout.AddView(sb, sbParams);

			// After a rotation or recreation, the saved int wins over the original argument, so
			// the user's unconfirmed choice survives.
			if (savedInstanceState != null && savedInstanceState.ContainsKey(SELECTED_COLOR_KEY))
				color = new Color(savedInstanceState.GetInt(SELECTED_COLOR_KEY));
			else
				color = Color.ParseColor(Arguments.GetString(SELECTED_COLOR_KEY));
			preview.SetCardBackgroundColor(color);
			cw.Rgb = color;
			// The wheel's Rgb is read back rather than passing color twice, so the seek bar gets
			// the wheel's own value for its end color.
			sb.SetHsvColor(color, cw.Rgb);

			// Only the seek bar writes the color field, so the value reported on OK is the last
			// one the seek bar produced, or the starting color.
			sb.ColorChangeListener = (rgb) => preview.SetCardBackgroundColor(color = rgb);
			cw.ColorChangeListener = (rgb) => { preview.SetCardBackgroundColor(rgb); sb.SetEndColor(rgb); };

			// An activity that implements the listener replaces any listener set earlier through
			// SetOnColorSelectedListener, because this runs when the dialog is built.
			if (Activity is IOnColorSelectedListener l)
				listener = l;

			return new Google.Android.Material.Dialog.MaterialAlertDialogBuilder(Activity)
				.SetTitle(Arguments.GetInt(TITLE_RESOURCE_ID))
				.SetView(parentLayout)
				.SetNegativeButton(Resource.String.cancel)
				.SetPositiveButton(Resource.String.ok, (s, e) =>
				{
					listener?.OnColorSelected(ColorConverters.ToSystemColor(color).ToHex(), Arguments.GetString(MODE_KEY), false);
				})
				.Create();
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			// Color converts to its packed int here, which is what OnCreateDialog restores with
			// new Color(int).
			outState.PutInt(SELECTED_COLOR_KEY, color);
			base.OnSaveInstanceState(outState);
		}

		public void SetOnColorSelectedListener(IOnColorSelectedListener l)
		{
			listener = l;
		}
	}
}
