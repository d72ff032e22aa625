// Stand-in of the Android platform: Play in-app review and its Play Core tasks; the request succeeds and launching the flow prints `review: shown`.
using Android.App;
using Android.Content;

namespace Xamarin.Google.Android.Play.Core.Tasks
{
	public interface IOnCompleteListener
	{
		void OnComplete(Task task);
	}

	/// <summary>A finished task; listeners hear about it on the main thread.</summary>
	public class Task : Java.Lang.Object
	{
		readonly Java.Lang.Object result;

		internal Task(Java.Lang.Object result) => this.result = result;

		public bool IsSuccessful => true;

		public Java.Lang.Object GetResult(Java.Lang.Class exceptionType) => result;

		public Task AddOnCompleteListener(IOnCompleteListener listener)
		{
			new global::Android.OS.Handler(global::Android.OS.Looper.MainLooper).Post(() => listener.OnComplete(this));
			return this;
		}
	}
}

namespace Xamarin.Google.Android.Play.Core.Review
{
	using Xamarin.Google.Android.Play.Core.Tasks;

	public class ReviewInfo : Java.Lang.Object
	{
		internal ReviewInfo() { }
	}

	public interface IReviewManager
	{
		Task RequestReviewFlow();
		Task LaunchReviewFlow(Activity activity, ReviewInfo reviewInfo);
	}

	public static class ReviewManagerFactory
	{
		public static IReviewManager Create(Context context) => new ReviewManager();

		sealed class ReviewManager : Java.Lang.Object, IReviewManager
		{
			public Task RequestReviewFlow() => new(new ReviewInfo());

			public Task LaunchReviewFlow(Activity activity, ReviewInfo reviewInfo)
			{
				AndroidDevice.Device.Current.Emit("review: shown");
				return new(null);
			}
		}
	}
}
