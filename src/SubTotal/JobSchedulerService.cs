using System;
using Android.App;
using Android.App.Job;
using Android.Content;
using Java.Lang;

namespace SubTotal
{
	/// <summary>
	/// The background job that syncs every 15 minutes while sync is on (scheduled by SyncManager.Sync).
	/// </summary>
	[Service(Permission = "android.permission.BIND_JOB_SERVICE")]
	sealed class JobSchedulerService : Android.App.Job.JobService
	{
		const int JobId = 123;

		public override bool OnStartJob(JobParameters? param)
		{
			DoJob(param);
			// True tells the scheduler work continues on another thread; DoJob must call
			// JobFinished when the sync completes.
			return true;
		}

		async void DoJob(JobParameters? param)
		{
			// Stamped before the sync runs, so it records attempts, including ones that later
			// fail.
			Settings.LastBackgroundTaskExecution = DateTimeOffset.UtcNow;
			try
			{
				// Automatic: no user is there to answer a sign-in or an error dialog.
				await SyncManager.Sync(isAutomatic: true);
			}
			finally
			{
				JobFinished(param, false);
			}
		}

		public override bool OnStopJob(JobParameters? param)
		{
			return false;
		}

		/// <summary>
		/// Schedules the periodic job unless it is scheduled already (scheduling it again would
		/// restart its period).
		/// </summary>
		public static void ScheduleJob()
		{
			var jobSheduler = (JobScheduler)Application.Context.GetSystemService(Context.JobSchedulerService)!;
			if (jobSheduler.AllPendingJobs.Any(x => x.Id == JobId))
				return;
			var jobInfo = new JobInfo.Builder(JobId, new ComponentName(Application.Context, Class.FromType(typeof(JobSchedulerService))))
				.SetPeriodic(900000)
				.SetRequiredNetworkType(NetworkType.Any)
				.SetPersisted(true)
				.Build();
			jobSheduler.Schedule(jobInfo);
		}
	}
}
