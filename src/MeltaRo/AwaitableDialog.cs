/*
 * Shows a Material alert dialog with a title, a message and three buttons, and lets the caller
 * await which button was pressed. ShowAsync packs the texts into the fragment arguments and adds
 * the fragment to the running activity. It then waits on a TaskCompletionSource that the button
 * handlers or OnDismiss complete. Cancellation dismisses the dialog, which then reports Canceled.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;
using System;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace MeltaRo
{
    internal sealed class AwaitableDialog : AndroidX.Fragment.App.DialogFragment
    {
        const string TITLE_KEY = "title_id";
        const string BODY_KEY = "content";
        const string POSITIVE_KEY = "positive";
        const string NEUTRAL_KEY = "neutral";
        const string NEGATIVE_KEY = "negative";
        /// <summary>
        /// Set only by ShowAsync. Whichever of the button handlers or OnDismiss completes it first
        /// decides the result.
        /// </summary>
        TaskCompletionSource<DialogResult>? tcs;

        public override void OnDismiss(IDialogInterface dialog)
        {
            // A dismissal without a button press, including one caused by cancellation, yields
            // Canceled. After a button press, TrySetResult leaves the earlier result in place.
            tcs?.TrySetResult(DialogResult.Canceled);
            base.OnDismiss(dialog);
        }

        public async Task<DialogResult> ShowAsync(int titleId, string content, int positiveBtn, int negativeBtn, int neutralBtn, CancellationToken cancelToken = default)
        {
            cancelToken.ThrowIfCancellationRequested();

            // Without a running FragmentActivity, nothing is shown and Canceled is returned at
            // once.
            if (Tools.RunningActivity is not FragmentActivity fa)
                return DialogResult.Canceled;

            var bundle = new Bundle(5);
            bundle.PutInt(TITLE_KEY, titleId);
            bundle.PutString(BODY_KEY, content);
            bundle.PutInt(POSITIVE_KEY, positiveBtn);
            bundle.PutInt(NEUTRAL_KEY, neutralBtn);
            bundle.PutInt(NEGATIVE_KEY, negativeBtn);
            Arguments = bundle;

            using var _ = cancelToken.Register(DismissAllowingStateLoss, true);
            // Must be assigned before the commit, because OnCreateDialog treats a null tcs as a
            // dialog with no awaiting caller.
            tcs = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            fa.SupportFragmentManager.BeginTransaction().Add(this, "awaitabledialog").CommitNow();
            return await tcs.Task.ConfigureAwait(false);
        }

        public override Dialog OnCreateDialog(Bundle? savedInstanceState)
        {
            // A fragment recreated by the fragment manager has no tcs and nobody awaiting it, so
            // it is dismissed instead of shown.
            if (tcs is null)
            {
                DismissAllowingStateLoss();
                return base.OnCreateDialog(savedInstanceState);
            }

            // Back presses and outside touches cannot close the dialog; only a button or
            // cancellation ends it.
            Cancelable = false;

            var builder = new MaterialAlertDialogBuilder(Activity!)
                .SetTitle(Arguments!.GetInt(TITLE_KEY))
                .SetMessage(Arguments!.GetString(BODY_KEY))
                .SetPositiveButton(Arguments!.GetInt(POSITIVE_KEY), (s, ev) => tcs!.TrySetResult(DialogResult.Primary))
                .SetNeutralButton(Arguments!.GetInt(NEUTRAL_KEY), (s, ev) => tcs!.TrySetResult(DialogResult.Secondary))
                .SetNegativeButton(Arguments!.GetInt(NEGATIVE_KEY), (s, ev) => tcs!.TrySetResult(DialogResult.Canceled));

            return builder.Create();
        }
    }
}
