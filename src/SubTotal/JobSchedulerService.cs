/*
 * Runs a sync as a periodic system job, records the start time in Settings, and tells the
 * scheduler when the asynchronous sync ends.
 */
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
	sealed class JobSchedulerService : JobService
	{
		public override bool OnStartJob(JobParameters? param)
		{
			DoJob(param);
			// Returning true keeps the job open until DoJob calls JobFinished after the sync.
			return true;
		}

		async void DoJob(JobParameters? param)
		{
			Settings.LastBackgroundTaskExecution = DateTimeOffset.UtcNow;
			await SyncManager.Sync(false);
			JobFinished(param, false);
		}

		public override bool OnStopJob(JobParameters? param)
		{
			return false;
		}

		public static void ScheduleJob()
		{
			// 900000 ms is 15 minutes, and scheduling again with id 123 replaces the earlier job.
			var jobInfo = new JobInfo.Builder(123, new ComponentName(Application.Context, Class.FromType(typeof(JobSchedulerService))))
				.SetPeriodic(900000)
				.SetRequiredNetworkType(NetworkType.Any)
				.SetPersisted(true)
				.Build();
			var jobScheduler = (JobScheduler)Application.Context.GetSystemService(Context.JobSchedulerService)!;
			jobScheduler.Schedule(jobInfo);
		}
	}
}
