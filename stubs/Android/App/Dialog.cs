// Stand-in of the Android platform: Android.App.Dialog, shown by the device on top of the screen.
using Android.Content;
using Android.Views;
using AndroidDevice;

namespace Android.App
{
	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		IDialogInterfaceOnDismissListener dismissListener;
		// The DialogFragment that shows this dialog, told when it goes away.
		internal Action Dismissed;
		internal AndroidX.Fragment.App.DialogFragment Owner;
		Window window;

		public Dialog(Context context) : this(context, 0) { }
		/// <summary>
		/// themeResId is ignored here, while Android styles the dialog with it.
		/// </summary>
		public Dialog(Context context, int themeResId) { Context = context; }

		public Context Context { get; }
		public Window Window => window ??= new Window(Context);
		public bool IsShowing { get; private set; }
		internal bool Cancelable { get; private set; } = true;
		internal string Title { get; set; }

		public event EventHandler ShowEvent;
		public event EventHandler DismissEvent;
		public event EventHandler CancelEvent;

		public virtual void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			Device.Current.Dialogs.Add(this);
			ShowEvent?.Invoke(this, EventArgs.Empty);
		}

		public virtual void Dismiss()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			Device.Current.Dialogs.Remove(this);
			DismissEvent?.Invoke(this, EventArgs.Empty);
			dismissListener?.OnDismiss(this);
			Dismissed?.Invoke();
		}

		public virtual void Cancel()
		{
			CancelEvent?.Invoke(this, EventArgs.Empty);
			Dismiss();
		}

		public void SetCancelable(bool flag) => Cancelable = flag;
		/// <summary>
		/// Does nothing here, unlike Android, where it decides whether a touch outside the dialog
		/// cancels it.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel) { }
		public void SetTitle(string title) => Title = title;
		public void SetTitle(int titleId) => Title = Context.GetString(titleId);

		public void SetContentView(View view)
		{
			Window.Content.RemoveAllViews();
			Window.Content.AddView(view);
		}

		public void SetContentView(int layoutResID)
		{
			Window.Content.RemoveAllViews();
			LayoutInflater.From(Context).Inflate(layoutResID, Window.Content, true);
		}

		public View FindViewById(int id) => Window.DecorView.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

		public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) => dismissListener = listener;
	}
}
