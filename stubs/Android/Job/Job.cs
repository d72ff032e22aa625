// Stand-in of the Android platform: android.app.job; the scheduler keeps the scheduled jobs for the device's `jobs` command to run.
using Android.Content;

namespace Android.App.Job
{
	public enum NetworkType { Any = 1 }

	public class JobInfo : Java.Lang.Object
	{
		JobInfo(Builder builder)
		{
			Id = builder.JobId;
			Service = builder.JobService;
		}

		public int Id { get; }
		public ComponentName Service { get; }

		public class Builder(int jobId, ComponentName jobService) : Java.Lang.Object
		{
			internal readonly int JobId = jobId;
			internal readonly ComponentName JobService = jobService;

			public Builder SetPeriodic(long intervalMillis) => this;
			public Builder SetRequiredNetworkType(NetworkType networkType) => this;
			public Builder SetPersisted(bool isPersisted) => this;
			public JobInfo Build() => new(this);
		}
	}

	/// <summary>Keeps the scheduled jobs; scheduling a job id again replaces the job.</summary>
	public class JobScheduler : Java.Lang.Object
	{
		public const int ResultSuccess = 1;

		readonly List<JobInfo> jobs = [];

		internal JobScheduler() { }

		public IList<JobInfo> AllPendingJobs { get { lock (jobs) return jobs.ToList(); } }

		public int Schedule(JobInfo job)
		{
			lock (jobs) {
				jobs.RemoveAll(j => j.Id == job.Id);
				jobs.Add(job);
			}
			return ResultSuccess;
		}
	}

	/// <summary>A job's service. (On Android it derives from Service; here from ContextWrapper, on the app's context.)</summary>
	public abstract class JobService : ContextWrapper
	{
		protected JobService() : base(null) { }

		public abstract bool OnStartJob(JobParameters @params);
		public abstract bool OnStopJob(JobParameters @params);

		public void JobFinished(JobParameters @params, bool wantsReschedule) => @params.Finish(wantsReschedule);

		/// <summary>For the device's `jobs` command: creates the job's service on the app's context and starts it; the answer's Finished completes when the job is done.</summary>
		internal static JobParameters Start(JobInfo job)
		{
			var device = AndroidDevice.Device.Current;
			var type = job.Service.Type ?? device.AppAssembly.GetType(job.Service.ClassName, throwOnError: true);
			var service = (JobService)Activator.CreateInstance(type, nonPublic: true);
			service.Attach(device.Context);
			var parameters = new JobParameters(job.Id);
			if (!service.OnStartJob(parameters))
				parameters.Finish(false);
			return parameters;
		}
	}

	public class JobParameters : Java.Lang.Object
	{
		readonly TaskCompletionSource<bool> finished = new(TaskCreationOptions.RunContinuationsAsynchronously);

		internal JobParameters(int jobId) => JobId = jobId;

		public int JobId { get; }

		/// <summary>Completes when the service calls JobFinished, with its wish to reschedule.</summary>
		internal Task<bool> Finished => finished.Task;
		internal void Finish(bool wantsReschedule) => finished.TrySetResult(wantsReschedule);
	}
}
