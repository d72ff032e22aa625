// Stand-in of the Android platform: AndroidX.Fragment (fragments, dialog fragments, the fragment manager and its transactions).
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidDevice;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;

namespace AndroidX.Fragment.App
{
	public class FragmentActivity : AndroidX.Activity.ComponentActivity
	{
		FragmentManager fragments;

		public FragmentManager SupportFragmentManager => fragments ??= new FragmentManager(this, null);

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SupportFragmentManager.Dispatch();
		}

		protected override void OnStart()
		{
			base.OnStart();
			SupportFragmentManager.Dispatch();
		}

		protected override void OnResume()
		{
			base.OnResume();
			SupportFragmentManager.Dispatch();
		}

		protected override void OnPause()
		{
			SupportFragmentManager.Dispatch();
			base.OnPause();
		}

		protected override void OnStop()
		{
			SupportFragmentManager.Dispatch();
			base.OnStop();
		}

		protected override void OnDestroy()
		{
			SupportFragmentManager.Dispatch();
			base.OnDestroy();
		}
	}

	public class FragmentContainerView : FrameLayout
	{
		public FragmentContainerView(Context context) : base(context) { }
	}

	public class Fragment : Java.Lang.Object
	{
		// Initializing, created, view created, started, resumed.
		internal int State;
		internal FragmentManager Manager;
		internal int ContainerId;
		internal ViewGroup Container;
		FragmentManager children;

		public Fragment() { }

		public FragmentActivity Activity => Manager?.Host;
		public Context Context => Manager?.Host;
		public Bundle Arguments { get; set; }
		public string Tag { get; internal set; }
		public int Id => ContainerId;
		public View View { get; internal set; }
		public bool IsAdded => Manager != null && State > 0;
		public bool IsResumed => State == 4;
		public bool IsHidden { get; internal set; }
		public bool IsVisible => IsAdded && !IsHidden && View != null && View.IsShown;
		public Resources Resources => RequireContext().Resources;
		public LayoutInflater LayoutInflater => LayoutInflater.From(RequireContext());
		public FragmentManager ParentFragmentManager => Manager ?? throw new InvalidOperationException("Fragment " + this + " not associated with a fragment manager.");
		public FragmentManager ChildFragmentManager => children ??= new FragmentManager(Manager?.Host, this);
		internal FragmentManager ChildManagerIfAny => children;

		public FragmentActivity RequireActivity() => Activity ?? throw new InvalidOperationException("Fragment " + this + " not attached to an activity.");
		public Context RequireContext() => Context ?? throw new InvalidOperationException("Fragment " + this + " not attached to a context.");
		public View RequireView() => View ?? throw new InvalidOperationException("Fragment " + this + " did not return a View from onCreateView().");
		public string GetString(int resId) => RequireContext().GetString(resId);

		public void StartActivity(Intent intent) => RequireActivity().StartActivity(intent);

		/// <summary>
		/// Like the activity launcher, this has no lifecycle check. AndroidX throws when a fragment
		/// registers once it is past CREATED.
		/// </summary>
		public ActivityResultLauncher RegisterForActivityResult(ActivityResultContract contract, IActivityResultCallback callback) =>
			new AndroidX.Activity.Launcher(() => Activity, contract, callback);

		public virtual void OnAttach(Context context) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
		/// <summary>
		/// The stub's FragmentManager never calls this, and every lifecycle call it makes passes a
		/// null bundle. AndroidX calls it when the host saves state and hands the bundle back on
		/// recreation.
		/// </summary>
		public virtual void OnSaveInstanceState(Bundle outState) { }
		public virtual void OnHiddenChanged(bool hidden) { }

		public override string ToString() => GetType().Name + (Tag != null ? " (" + Tag + ")" : "");
	}

	public class DialogFragment : Fragment
	{
		bool dismissed, viewDestroyed;
		bool cancelable = true;

		public Dialog Dialog { get; private set; }
		public bool ShowsDialog { get; set; } = true;

		public bool Cancelable
		{
			get => cancelable;
			set
			{
				cancelable = value;
				Dialog?.SetCancelable(value);
			}
		}

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new(RequireContext());

		public virtual void Show(FragmentManager manager, string tag)
		{
			dismissed = false;
			manager.BeginTransaction().Add(this, tag).Commit();
		}

		public void ShowNow(FragmentManager manager, string tag)
		{
			dismissed = false;
			manager.BeginTransaction().Add(this, tag).CommitNow();
		}

		public virtual void Dismiss() => DismissInternal(false);
		public virtual void DismissAllowingStateLoss() => DismissInternal(false);

		public virtual void OnDismiss(IDialogInterface dialog)
		{
			if (!viewDestroyed)
				DismissInternal(true);
		}

		public virtual void OnCancel(IDialogInterface dialog) { }

		void DismissInternal(bool fromOnDismiss)
		{
			if (dismissed)
				return;
			dismissed = true;
			if (Dialog != null) {
				Dialog.Dismissed = null;
				Dialog.Dismiss();
				if (!fromOnDismiss)
					OnDismiss(Dialog);
			}
			viewDestroyed = true;
			// This removal is committed synchronously when no transaction is running. AndroidX's
			// Dismiss commits the removal asynchronously.
			if (Manager != null && State > 0)
				Manager.BeginTransaction().Remove(this).CommitNowAllowingStateLoss();
		}

		// Called by the fragment manager when the fragment's view would be created.
		internal void CreateDialog(LayoutInflater inflater)
		{
			viewDestroyed = false;
			Dialog = OnCreateDialog(null);
			if (Dialog == null)
				return;
			Dialog.SetCancelable(cancelable);
			Dialog.Owner = this;
			Dialog.Dismissed = () => OnDismiss(Dialog);
			Dialog.CancelEvent += (s, e) => OnCancel(Dialog);
			var view = OnCreateView(inflater, null, null);
			View = view;
			if (view != null) {
				Dialog.SetContentView(view);
				OnViewCreated(view, null);
			}
		}

		internal void DestroyDialog()
		{
			viewDestroyed = true;
			if (Dialog != null) {
				Dialog.Dismissed = null;
				Dialog.Dismiss();
				Dialog = null;
			}
		}

		public override void OnStart()
		{
			base.OnStart();
			if (Dialog != null && !dismissed) {
				viewDestroyed = false;
				Dialog.Show();
			}
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly List<Fragment> added = new();
		readonly List<List<Op>> backStack = new();
		readonly Fragment parent;
		bool executing;

		internal FragmentManager(FragmentActivity host, Fragment parent)
		{
			Host = host;
			this.parent = parent;
		}

		internal FragmentActivity Host { get; }

		public IList<Fragment> Fragments => added.ToList();
		public int BackStackEntryCount => backStack.Count;

		public FragmentTransaction BeginTransaction() => new(this);

		public Fragment FindFragmentByTag(string tag) => added.LastOrDefault(f => f.Tag == tag);
		public Fragment FindFragmentById(int id) => added.LastOrDefault(f => f.ContainerId == id && id != 0);

		/// <summary>
		/// Posted transactions are not run here, and the result is always true. AndroidX executes
		/// pending transactions immediately and returns whether there were any.
		/// </summary>
		public bool ExecutePendingTransactions() => true;

		public void PopBackStack() => Device.Current.Main.Post(() => PopBackStackImmediate());

		public bool PopBackStackImmediate()
		{
			if (backStack.Count == 0)
				return false;
			var ops = backStack[^1];
			backStack.RemoveAt(backStack.Count - 1);
			foreach (var op in Enumerable.Reverse(ops))
				switch (op.Kind) {
					case OpKind.Add: Remove(op.Fragment); break;
					case OpKind.Remove: Add(op.Fragment, op.ContainerId, op.Fragment.Tag); break;
					case OpKind.Show: SetHidden(op.Fragment, true); break;
					case OpKind.Hide: SetHidden(op.Fragment, false); break;
				}
			return true;
		}

		// The state fragments follow: the host activity's, or the parent fragment's.
		int TargetState => parent != null ? parent.State : Host?.LifeState switch {
			Android.App.Activity.State.Created => 2,
			Android.App.Activity.State.Started or Android.App.Activity.State.Paused => 3,
			Android.App.Activity.State.Resumed => 4,
			Android.App.Activity.State.Stopped => 2,
			_ => 0,
		};

		internal void Dispatch()
		{
			var target = TargetState;
			foreach (var f in added.ToList())
				Move(f, target);
		}

		internal void AddFromLayout(ViewGroup container, Fragment fragment, string tag)
		{
			fragment.Container = container;
			Add(fragment, container.Id, tag);
		}

		internal void Execute(List<Op> ops, bool addToBackStack)
		{
			executing = true;
			var done = new List<Op>();
			try {
				foreach (var op in ops)
					switch (op.Kind) {
						case OpKind.Replace:
							foreach (var old in added.Where(f => f.ContainerId == op.ContainerId && f != op.Fragment).ToList()) {
								done.Add(new Op { Kind = OpKind.Remove, Fragment = old, ContainerId = old.ContainerId });
								Remove(old);
							}
							Add(op.Fragment, op.ContainerId, op.Tag);
							done.Add(new Op { Kind = OpKind.Add, Fragment = op.Fragment, ContainerId = op.ContainerId, Tag = op.Tag });
							break;
						case OpKind.Add:
							Add(op.Fragment, op.ContainerId, op.Tag);
							done.Add(op);
							break;
						case OpKind.Remove:
							op.ContainerId = op.Fragment.ContainerId;
							Remove(op.Fragment);
							done.Add(op);
							break;
						case OpKind.Show:
							SetHidden(op.Fragment, false);
							done.Add(op);
							break;
						case OpKind.Hide:
							SetHidden(op.Fragment, true);
							done.Add(op);
							break;
					}
				if (addToBackStack)
					backStack.Add(done);
			}
			finally {
				executing = false;
			}
		}

		internal void Commit(List<Op> ops, bool addToBackStack, bool now)
		{
			if (now && !executing)
				Execute(ops, addToBackStack);
			else
				Device.Current.Main.Post(() => Execute(ops, addToBackStack));
		}

		void Add(Fragment f, int containerId, string tag)
		{
			if (added.Contains(f))
				return;
			f.Manager = this;
			f.ContainerId = containerId;
			if (tag != null)
				f.Tag = tag;
			added.Add(f);
			Move(f, TargetState);
		}

		void Remove(Fragment f)
		{
			if (!added.Contains(f))
				return;
			Move(f, 0);
			added.Remove(f);
		}

		void SetHidden(Fragment f, bool hidden)
		{
			if (f.IsHidden == hidden)
				return;
			f.IsHidden = hidden;
			if (f.View != null)
				f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
			f.OnHiddenChanged(hidden);
		}

		ViewGroup FindContainer(Fragment f)
		{
			if (f.Container != null || f.ContainerId == 0)
				return f.Container;
			return (parent?.View ?? Host?.Window.DecorView)?.FindViewById(f.ContainerId) as ViewGroup
				?? throw new InvalidOperationException("No view found for id 0x" + f.ContainerId.ToString("x") + " (" + Device.Current.Resources.NameOf(f.ContainerId) + ") for fragment " + f);
		}

		/// <summary>Walks a fragment through its lifecycle up or down to the target state.</summary>
		void Move(Fragment f, int target)
		{
			while (f.State < target) {
				switch (f.State) {
					case 0:
						f.State = 1;
						f.OnAttach(Host);
						f.OnCreate(null);
						break;
					case 1:
						f.State = 2;
						var inflater = LayoutInflater.From(Host);
						if (f is DialogFragment df && df.ShowsDialog && f.ContainerId == 0)
							df.CreateDialog(inflater);
						else {
							var container = FindContainer(f);
							f.Container = container;
							var view = f.OnCreateView(inflater, container, null);
							f.View = view;
							if (view != null) {
								if (container != null && view.Parent == null)
									container.AddView(view);
								if (f.IsHidden)
									view.Visibility = ViewStates.Gone;
								f.OnViewCreated(view, null);
							}
						}
						break;
					case 2:
						f.State = 3;
						f.OnStart();
						break;
					case 3:
						f.State = 4;
						f.OnResume();
						break;
				}
				f.ChildManagerIfAny?.Dispatch();
			}
			while (f.State > target) {
				switch (f.State) {
					case 4:
						f.State = 3;
						f.OnPause();
						break;
					case 3:
						f.State = 2;
						f.OnStop();
						break;
					case 2:
						f.State = 1;
						f.ChildManagerIfAny?.Dispatch();
						f.OnDestroyView();
						if (f is DialogFragment df && df.Dialog != null)
							df.DestroyDialog();
						if (f.View?.Parent is ViewGroup g)
							g.RemoveView(f.View);
						f.View = null;
						break;
					case 1:
						f.State = 0;
						f.ChildManagerIfAny?.Dispatch();
						f.OnDestroy();
						f.OnDetach();
						break;
				}
				f.ChildManagerIfAny?.Dispatch();
			}
		}

		internal enum OpKind { Add, Remove, Replace, Show, Hide }

		internal sealed class Op
		{
			public OpKind Kind;
			public Fragment Fragment;
			public int ContainerId;
			public string Tag;
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<FragmentManager.Op> ops = new();
		bool addToBackStack, committed;

		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

		FragmentTransaction Op(FragmentManager.OpKind kind, Fragment f, int containerId = 0, string tag = null)
		{
			ops.Add(new FragmentManager.Op { Kind = kind, Fragment = f, ContainerId = containerId, Tag = tag });
			return this;
		}

		public FragmentTransaction Add(Fragment fragment, string tag) => Op(FragmentManager.OpKind.Add, fragment, 0, tag);
		public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op(FragmentManager.OpKind.Add, fragment, containerViewId);
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Op(FragmentManager.OpKind.Add, fragment, containerViewId, tag);
		public FragmentTransaction Remove(Fragment fragment) => Op(FragmentManager.OpKind.Remove, fragment);
		public FragmentTransaction Show(Fragment fragment) => Op(FragmentManager.OpKind.Show, fragment);
		public FragmentTransaction Hide(Fragment fragment) => Op(FragmentManager.OpKind.Hide, fragment);
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Replace(containerViewId, fragment, null);

		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => Op(FragmentManager.OpKind.Replace, fragment, containerViewId, tag);

		public FragmentTransaction AddToBackStack(string name)
		{
			addToBackStack = true;
			return this;
		}

		/// <summary>
		/// The flag is ignored in this stub, so operations always run in the order they were added.
		/// </summary>
		public FragmentTransaction SetReorderingAllowed(bool reorderingAllowed) => this;

		void Done(bool now)
		{
			if (committed)
				throw new InvalidOperationException("commit already called");
			committed = true;
			manager.Commit(ops, addToBackStack, now);
		}

		/// <summary>
		/// Always returns 0. AndroidX returns the back stack entry id when AddToBackStack was
		/// called, and a negative number otherwise.
		/// </summary>
		public int Commit()
		{
			Done(false);
			return 0;
		}

		/// <summary>
		/// Neither commit kind checks for saved state here. AndroidX's Commit throws
		/// IllegalStateException after the host has saved its state, and only this variant allows
		/// that.
		/// </summary>
		public int CommitAllowingStateLoss()
		{
			Done(false);
			return 0;
		}

		public void CommitNow() => Done(true);
		public void CommitNowAllowingStateLoss() => Done(true);
	}
}
