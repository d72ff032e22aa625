/*
 * Shows a modal dialog with URL, username and password fields prefilled from the last-used WebDAV
 * values, and hands the user's choice to whoever awaits the public TaskCompletionSource. The
 * caller must assign tcs before the dialog is created, or it closes itself at once. OK completes
 * the task with the typed credentials, while Cancel or any other dismissal completes it with null.
 * Only the first completion counts, so a later dismissal can't overwrite a button's result.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text.Method;
using Android.Text;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;
using System.Threading.Tasks;
using System;
using Android.Views;

namespace MeltaRo
{
	internal sealed class WebDAVDialog : DialogFragment
	{
		public TaskCompletionSource<WebDavCredentials> tcs;

		public override void OnDismiss(IDialogInterface dialog)
		{
			// A button click also dismisses the dialog and runs this, but TrySetResult is ignored
			// once the task is complete, so null only reaches the caller when no button decided
			// first.
			tcs?.TrySetResult(null);
			base.OnDismiss(dialog);
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			// Without a task nobody could receive the result, so the dialog closes immediately
			// instead of building its fields.
			if (tcs == null)
			{
				DismissAllowingStateLoss();
				return base.OnCreateDialog(savedInstanceState);
			}
			var frame = new LinearLayout(Activity)
			{
				LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent),
				Orientation = Orientation.Vertical
			};
			// 24 dp on the sides and 8 dp below, converted to whole pixels for this screen.
			int horizontalPadding = Tools.DpToPxRounded(24f);
			frame.SetPadding(horizontalPadding, 0, horizontalPadding, Tools.DpToPxRounded(8f));
			TextInputLayout urlTextLayout = new TextInputLayout(frame.Context)
			{
				Hint = "URL",
				EndIconMode = TextInputLayout.EndIconClearText
			};
			TextInputLayout usernameTextLayout = new TextInputLayout(frame.Context)
			{
				Hint = Tools.GetString("Username"),
				EndIconMode = TextInputLayout.EndIconClearText
			};
			TextInputLayout passwordTextLayout = new TextInputLayout(frame.Context)
			{
				Hint = Tools.GetString("Password"),
				EndIconMode = TextInputLayout.EndIconPasswordToggle
			};
			TextInputEditText urlBox = new TextInputEditText(urlTextLayout.Context)
			{
				Id = Resource.Id.webdav_url,
				Text = WebDAV.LastWebDAVUrl,
				InputType = InputTypes.ClassText | InputTypes.TextVariationUri
			};
			TextInputEditText usernameBox = new TextInputEditText(usernameTextLayout.Context)
			{
				Id = Resource.Id.webdav_username,
				Text = WebDAV.LastWebDAVUserName,
				InputType = InputTypes.ClassText
			};
			TextInputEditText passwordBox = new TextInputEditText(passwordTextLayout.Context)
			{
				Id = Resource.Id.webdav_password,
				Text = WebDAV.LastWebDAVPassword,
				InputType = InputTypes.ClassText,
				TransformationMethod = PasswordTransformationMethod.Instance
			};
			// Visual Layout of the text fields
			var lparams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			lparams.SetMargins(0, Tools.DpToPxRounded(8f), 0, 0);
			// Each view gets its own copy of lparams, because the shared instance is changed again
			// below for the inner text boxes.
			frame.AddView(urlTextLayout, new LinearLayout.LayoutParams(lparams));
			frame.AddView(usernameTextLayout, new LinearLayout.LayoutParams(lparams));
			frame.AddView(passwordTextLayout, new LinearLayout.LayoutParams(lparams));

			Tools.SetMargins(lparams, 0);
			urlTextLayout.AddView(urlBox, new LinearLayout.LayoutParams(lparams));
			usernameTextLayout.AddView(usernameBox, new LinearLayout.LayoutParams(lparams));
			passwordTextLayout.AddView(passwordBox, new LinearLayout.LayoutParams(lparams));
			// Back presses and taps outside are disabled, so the user must choose a button.
			Cancelable = false;

			AndroidX.AppCompat.App.AlertDialog.Builder builder = new MaterialAlertDialogBuilder(Activity)
				.SetTitle("WebDAV")
				.SetView(frame)
				.SetNegativeButton(Resource.String.cancel, (se, ev) =>
				{
					tcs.TrySetResult(null); // null signals cancel
				})
				.SetPositiveButton(Resource.String.ok, (sw, ev) =>
				{
					// The text is read when OK is clicked, so the user's edits are included, and
					// an empty field yields an empty string.
					tcs.TrySetResult(new WebDavCredentials
					{
						URL = urlBox.Text,
						Username = usernameBox.Text,
						Password = passwordBox.Text
					});
				});
			// The Help button is added only for these two app names.
			if (AppInfo.Name == "Diarium" || AppInfo.Name == "WorkingHours")
			{
				builder.SetNeutralButton(Tools.GetString("Help"), (se, ev) =>
				{
					UnifiedAuth.LaunchSyncFAQ();
				});
			}
			return builder.Create();
		}
	}
}
