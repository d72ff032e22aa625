/*
 * Shows the preset colors as a grid of buttons, puts a check icon on the one matching the current
 * value, and reports a tapped color to a listener before closing. NewInstance stores the title
 * resource and current value in the fragment arguments, and OnCreateDialog reads them back. The
 * positive button opens a color wheel dialog with the same arguments and listener.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.Button;
using Google.Android.Material.Dialog;
using MeltaRo;
namespace SubTotal
{
	sealed class ColorDialog : DialogFragment
	{
		private IOnColorSelectedListener? listener;

		private const string TITLE_RESOURCE_ID = "title_id";
		private const string SELECTED_COLOR_KEY = "selected_color";

		public static ColorDialog NewInstance(string? selectedColorValue, int titleResourceId)
		{
			Bundle args = new Bundle(2);
			args.PutInt(TITLE_RESOURCE_ID, titleResourceId);
			args.PutString(SELECTED_COLOR_KEY, selectedColorValue);
			return new ColorDialog { Arguments = args };
		}

		public override Dialog OnCreateDialog(Bundle? savedInstanceState)
		{
			var view = LayoutInflater.From(Activity)!.Inflate(Resource.Layout.colorpickerpalette, null)!;
			var selectedColorValue = Arguments!.GetString(SELECTED_COLOR_KEY);
			var colorPalette = view.FindViewById<GridLayout>(Resource.Id.colorpickerpalette)!;
			var margin = Tools.DpToPxRounded(6);
			// Runs at dialog creation, so an activity that implements the interface replaces any
			// listener set earlier through SetOnColorSelectedListener.
			if (Activity is IOnColorSelectedListener l)
				listener = l;
			foreach (string color in Tools.ColorPickerPalette)
			{
				var button = Tools.GetColorButton(Activity!, color, -1);
				// Exact string match: a current value that is not in the palette leaves every
				// button without the check icon.
				if (color == selectedColorValue)
					button.SetIconResource(Resource.Drawable.baseline_done_24);
				colorPalette.AddView(button);
				var margins = (ViewGroup.MarginLayoutParams)button.LayoutParameters!;
				margins.SetMargins(margin, margin, margin, margin);
				button.LayoutParameters = margins;
				button.Click += (s, e) =>
				{
					listener?.OnColorSelected(color);
					DismissAllowingStateLoss();
				};
			}

			return new MaterialAlertDialogBuilder(Activity!)
				.SetTitle(Arguments.GetInt(TITLE_RESOURCE_ID))!
				.SetView(view)!
				.SetPositiveButton(Resource.String.more, (s, e) =>
				{
					var colorWheel = ColorWheelDialog.NewInstance("colors", selectedColorValue, Arguments.GetInt(TITLE_RESOURCE_ID));
					colorWheel.SetOnColorSelectedListener(listener);
					colorWheel.ShowAllowStateLoss((Context as FragmentActivity)!.SupportFragmentManager, "colorWheel");
				})!
				.Create()!;
		}

		public void SetOnColorSelectedListener(IOnColorSelectedListener? l)
		{
			listener = l;
		}
	}
}
