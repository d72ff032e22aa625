using Android.App;
using Xamarin.Google.Android.Play.Core.Tasks;
using Task = Xamarin.Google.Android.Play.Core.Tasks.Task;
using Xamarin.Google.Android.Play.Core.Review;

namespace MeltaRo;

/// <summary>
/// Listen in on the completion of requesting an In-App Review flow.
/// </summary>
/// <param name="reviewManager">The review manager object.</param>
/// <param name="activity">The related activity.</param>
internal sealed class InAppReviewCompleteListener(IReviewManager reviewManager, Activity activity) : Java.Lang.Object, IOnCompleteListener
{
	/// <summary>
	/// The manager and activity are held so that they can be used once the review request
	/// completes.
	/// </summary>
	private readonly IReviewManager reviewManager = reviewManager;
	private readonly Activity activity = activity;

	public void OnComplete(Task task)
	{
		if (task.IsSuccessful) reviewManager.LaunchReviewFlow(activity, (ReviewInfo)task.GetResult(Java.Lang.Class.FromType(typeof(ReviewInfo))));
		// Marked as shown whether or not the request succeeded, so the in-app flow is tried only
		// once.
		Settings.UnaskedReviewPromptShown = true;
	}

}
