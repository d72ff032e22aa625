// Text device: the app's main (UI) thread with its message queue and SynchronizationContext.
using System.Diagnostics;

namespace AndroidDevice;

internal sealed class MainThread : SynchronizationContext
{
	sealed class Item
	{
		public long Due;
		public long Seq;
		public Action Action;
		public object Token;
	}

	readonly object gate = new();
	readonly List<Item> items = new();
	readonly Thread thread;
	readonly Action<Exception> onError;
	long seq;
	bool stopped;
	int running;

	public static readonly Stopwatch Clock = Stopwatch.StartNew();
	public long LastActivity { get; private set; }

	public MainThread(Action<Exception> onError)
	{
		this.onError = onError;
		thread = new Thread(Loop) { IsBackground = true, Name = "main" };
		thread.Start();
	}

	public bool IsCurrent => Thread.CurrentThread == thread;

	public void Post(Action action, long delayMs = 0, object token = null)
	{
		lock (gate) {
			items.Add(new Item { Due = Clock.ElapsedMilliseconds + Math.Max(0, delayMs), Seq = seq++, Action = action, Token = token });
			LastActivity = Clock.ElapsedMilliseconds;
			Monitor.PulseAll(gate);
		}
	}

	public void Remove(object token)
	{
		lock (gate)
			items.RemoveAll(i => token == null || i.Token == token);
	}

	public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

	public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

	public override SynchronizationContext CreateCopy() => this;

	/// <summary>Runs the action on the main thread and waits for it; its exception is rethrown.</summary>
	public void Invoke(Action action)
	{
		if (IsCurrent) {
			action();
			return;
		}
		Exception error = null;
		using var done = new ManualResetEventSlim();
		Post(() => {
			try { action(); }
			catch (Exception e) { error = e; }
			finally { done.Set(); }
		});
		done.Wait();
		if (error != null)
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
	}

	public T Invoke<T>(Func<T> func)
	{
		T result = default;
		Invoke(() => { result = func(); });
		return result;
	}

	/// <summary>True while something runs or is due within the given time.</summary>
	public bool IsBusy(long withinMs)
	{
		lock (gate) {
			var now = Clock.ElapsedMilliseconds;
			return running > 0 || items.Any(i => i.Due <= now + withinMs);
		}
	}

	public long NextDue()
	{
		lock (gate)
			return items.Count == 0 ? long.MaxValue : items.Min(i => i.Due);
	}

	public void Stop()
	{
		lock (gate) {
			stopped = true;
			Monitor.PulseAll(gate);
		}
	}

	void Loop()
	{
		SetSynchronizationContext(this);
		while (true) {
			Item next;
			lock (gate) {
				while (true) {
					if (stopped)
						return;
					var now = Clock.ElapsedMilliseconds;
					next = null;
					foreach (var i in items)
						if (i.Due <= now && (next == null || i.Due < next.Due || (i.Due == next.Due && i.Seq < next.Seq)))
							next = i;
					if (next != null) {
						items.Remove(next);
						running++;
						break;
					}
					var wait = items.Count == 0 ? 1000 : (int)Math.Clamp(items.Min(i => i.Due) - now, 1, 1000);
					Monitor.Wait(gate, wait);
				}
			}
			try {
				next.Action();
			}
			catch (Exception e) {
				// An exception from a posted action goes to onError and the loop keeps running,
				// whereas on Android an uncaught exception on the main thread ends the app.
				onError(e);
			}
			finally {
				lock (gate) {
					running--;
					LastActivity = Clock.ElapsedMilliseconds;
				}
			}
			// Async continuations may have replaced the context.
			if (Current != this)
				SetSynchronizationContext(this);
		}
	}
}
