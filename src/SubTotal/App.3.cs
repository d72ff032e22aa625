using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.App;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SubTotal
{
    [Application(Icon = "@mipmap/ic_launcher",
                Theme = "@style/MyTheme",
                Label = "SubTotal")]
    sealed partial class App : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// IActivityLifecycleCallbacks requires every member, so these take no action on any
        /// activity event.
        /// </summary>
        public void OnActivityCreated(Activity activity, Bundle savedInstanceState) { }
        public void OnActivityDestroyed(Activity activity) { }
        public void OnActivityPaused(Activity activity) { }
        public void OnActivityResumed(Activity activity) { }
        /// <summary>
        /// Nothing is added to outState here.
        /// </summary>
        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }
    }

}
