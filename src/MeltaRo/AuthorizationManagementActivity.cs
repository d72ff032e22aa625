/*
 * Runs a browser-based sign-in and returns the redirect URI as a string. AuthenticateAsync stores
 * the URL and a pending TaskCompletionSource in static fields, then starts this activity, whose
 * OnCreate opens the URL in an external browser. The result arrives through OnCallback with the
 * redirect intent. A SyncUserCancelException is set instead when the user comes back without a
 * redirect, the token is canceled, or no browser app is found. Only one sign-in is pending at a
 * time.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Widget;
using AndroidX.Core.OS;
using System;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace MeltaRo
{
    [Activity(LaunchMode = LaunchMode.SingleTask, Exported = false)]
    internal sealed class AuthorizationManagementActivity : Activity
    {
        static TaskCompletionSource<string>? tcs;
        static Android.Net.Uri? uri;
        bool shouldCloseCustomTab = true;

        public static async Task<string> AuthenticateAsync(string url, CancellationToken cancelToken)
        {
            // A sign-in still pending from an earlier call is canceled so its awaiter does not
            // hang, and this call takes over the static state.
            tcs?.TrySetCanceled(cancelToken);
            tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Cancellation takes the same path as a redirect with no data: the activity is brought
            // back and the task fails with SyncUserCancelException.
            using var _ = cancelToken.Register(() => OnCallback(null), true);

            uri = Android.Net.Uri.Parse(url);
            Platform.CurrentActivity!.StartActivity(new Intent(Platform.CurrentActivity, typeof(AuthorizationManagementActivity)));
            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Receives the redirect intent, or null for cancellation. Restarting this activity with
        /// the "restart" action and ClearTop|SingleTop brings the app back in front of the browser
        /// so the activity can finish. The pending task's result is then set.
        /// </summary>
        internal static void OnCallback(Intent? intent)
        {
            var currentActivity = Platform.CurrentActivity!;
            currentActivity.StartActivity(new Intent(currentActivity, typeof(AuthorizationManagementActivity))
                .SetAction("restart")
                .AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop));

            SetResult(intent);
        }

        static void SetResult(Intent? intent)
        {
            // Only the first outcome counts. Later calls are ignored, such as the null result from
            // SetResultAndFinish after a redirect has already completed the task.
            if (tcs is null || tcs.Task.IsCompleted)
                return;
            if (intent is null)
                tcs.SetException(new SyncUserCancelException());
            else
                tcs.SetResult(intent.Data!.ToString()!);
        }

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Only a fresh launch opens the browser. The restart intent from OnCallback, or
            // recreation from saved state, just finishes.
            if (Intent!.Action != "restart" && savedInstanceState is null)
            {
                try
                {
                    var bundle = new Bundle();
                    // Adding the Custom Tabs session extra, even with a null binder, asks a
                    // browser that supports it to open the URL as a Custom Tab.
                    BundleCompat.PutBinder(bundle, "android.support.customtabs.extra.SESSION", null);

                    StartActivity(new Intent(Intent.ActionView).SetData(uri).PutExtras(bundle));

                    Tools.LastPickerTime = DateTime.UtcNow;
                    // Clearing the flag skips the OnResume that directly follows this launch, so
                    // the next OnResume means the user has come back from the browser.
                    shouldCloseCustomTab = false;
                }
                catch (ActivityNotFoundException)
                {
                    Tools.ShowToast("Cannot find browser app needed for authentication", ToastLength.Long);
                    SetResultAndFinish();
                }
            }
            else
                SetResultAndFinish();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // The flag is still true here when the user returns from the browser without a
            // redirect. The null result then cancels the sign-in unless OnCallback already
            // completed it.
            if (shouldCloseCustomTab)
            {
                Tools.LastPickerTime = DateTime.MinValue;
                SetResultAndFinish();
            }

            shouldCloseCustomTab = true;
        }

        void SetResultAndFinish()
        {
            SetResult(null);
            Finish();
        }
    }
}
