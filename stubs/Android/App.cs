// Stand-in for Android.App, Android.Content and Android.OS: contexts, activities with their lifecycle run by
// Host.Device on its UI thread, intents, dialogs (shown ones are printed and answered by the console), bundles,
// handlers and the system services the app asks for.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Host;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string InputMethodService = "input_method", PowerService = "power", WindowService = "window";
		public Resources Resources => ResTable.Resources;
		public AssetManager Assets => new AssetManager();
		public ContentResolver ContentResolver => new ContentResolver();
		public string GetString(int resId) => Resources.GetString(resId);
		public virtual void StartActivity(Intent intent) => Device.Launch(intent);
		/// <summary>
		/// Only the power, input method and window services are given, as a new object on each
		/// call; any other name gives null here, where Android returns the real service for many
		/// more names.
		/// </summary>
		public Java.Lang.Object GetSystemService(string name) =>
			name == PowerService ? new PowerManager() : name == InputMethodService ? new InputMethodManager() : name == WindowService ? new WindowManager() : (Java.Lang.Object)null;

		class WindowManager : Java.Lang.Object, IWindowManager
		{
			public Display DefaultDisplay => new Display();
		}
	}

	public class ContextWrapper : Context { }

	public class ContentResolver : Java.Lang.Object { }

	[Flags]
	public enum ActivityFlags { NewTask = 0x10000000, SingleTop = 0x20000000 }

	public class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN", CategoryLauncher = "android.intent.category.LAUNCHER";
		internal Type Type;
		readonly Dictionary<string, object> extras = new Dictionary<string, object>();
		public Intent(string action) { Action = action; }
		public Intent(Context packageContext, Type type) { Type = type; }
		public string Action { get; set; }
		public Intent SetAction(string action) { Action = action; return this; }
		/// <summary>
		/// The flags are ignored and this intent is returned unchanged; on Android, SetFlags stores
		/// them on the intent, and they shape how the activity is launched.
		/// </summary>
		public Intent SetFlags(ActivityFlags flags) => this;
		/// <summary>
		/// The category is dropped; on Android, AddCategory adds it to the intent's category set.
		/// </summary>
		public Intent AddCategory(string category) => this;
		public Intent PutExtra(string name, byte[] value) { extras[name] = value; return this; }
		public byte[] GetByteArrayExtra(string name) => extras.TryGetValue(name, out var v) ? v as byte[] : null;
	}

	public class IntentFilter : Java.Lang.Object { }

	public interface IDialogInterface : IJavaObject
	{
		void Cancel();
		void Dismiss();
	}

	public interface IDialogInterfaceOnCancelListener : IJavaObject { void OnCancel(IDialogInterface dialog); }
	public interface IDialogInterfaceOnShowListener : IJavaObject { void OnShow(IDialogInterface dialog); }

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}
}

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }

	[Flags]
	public enum ConfigChanges { Keyboard = 0x10, KeyboardHidden = 0x20, Navigation = 0x40, Orientation = 0x80, ScreenSize = 0x400 }

	public enum LaunchMode { Multiple, SingleTop }
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, string> strings = new Dictionary<string, string>();
		public void PutString(string key, string value) => strings[key] = value;
		public string GetString(string key) => strings.TryGetValue(key, out var v) ? v : null;
	}

	// Every handler is the UI thread's.
	public class Handler : Java.Lang.Object
	{
		public bool Post(Action action) { Device.Post(action); return true; }
		public bool PostDelayed(Action action, long delayMillis) { Device.PostDelayed(action, delayMillis); return true; }
	}

	public interface IBinder : IJavaObject { }

	[Flags]
	public enum WakeLockFlags { Partial = 1, ScreenBright = 10, Full = 26, AcquireCausesWakeup = 0x10000000 }

	public class PowerManager : Java.Lang.Object
	{
		// The Java field names that the app reads through Class.GetField.
		const int SCREEN_BRIGHT_WAKE_LOCK = 10, FULL_WAKE_LOCK = 26, ACQUIRE_CAUSES_WAKEUP = 0x10000000;

		/// <summary>
		/// The level, flags and tag are ignored and a lock that does nothing is returned.
		/// </summary>
		public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock();

		public class WakeLock : Java.Lang.Object
		{
			/// <summary>
			/// Acquire does nothing here, unlike Android, where it keeps the CPU or screen awake
			/// until Release.
			/// </summary>
			public void Acquire() { }
			/// <summary>
			/// Release does nothing here, unlike Android, where it lets the device sleep again.
			/// </summary>
			public void Release() { }
		}
	}

	public static class Environment
	{
		public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Device.SdCard);
	}
}

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label, Theme;
		public bool MainLauncher;
		public SoftInput WindowSoftInputMode;
		public ConfigChanges ConfigurationChanges;
		public LaunchMode LaunchMode;
	}

	// Only as NFC foreground dispatch takes it.
	public sealed class PendingIntent : Java.Lang.Object
	{
		/// <summary>
		/// Every argument is ignored and an empty object is returned; on Android the result carries
		/// the intent and can later start the activity.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, int flags) => new PendingIntent();
	}

	public class Application : ContextWrapper
	{
		public static Context Context { get; } = new Application();
	}

	// Lifecycle: Host.Device creates, resumes, pauses and destroys activities on the UI thread.
	public class Activity : ContextWrapper
	{
		internal bool started, resumed, finishing, destroyed;
		internal View content, focus;
		internal Android.Support.V4.App.FragmentManager fragments;

		public Intent Intent { get; set; }
		public bool IsFinishing => finishing;
		public LayoutInflater LayoutInflater => new LayoutInflater(this);
		public View CurrentFocus => focus;
		public Window Window { get; } = new Window();

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
		public virtual void OnBackPressed() => Finish();

		public void SetContentView(int layoutResID)
		{
			content = new FrameLayout(this);
			LayoutInflater.Inflate(layoutResID, (ViewGroup)content);
		}

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		public View FindViewById(int id) => content?.FindViewById(id);

		public void RunOnUiThread(Action action)
		{
			if (Device.OnUiThread)
				action();
			else
				Device.Post(action);
		}

		public virtual void Finish()
		{
			if (finishing)
				return;
			finishing = true;
			Device.Post(Destroy);
		}

		/// <summary>
		/// The saved state is always null here, whereas Android passes the saved bundle when it
		/// recreates an activity.
		/// </summary>
		internal void Create() => OnCreate(null);

		internal void Resume()
		{
			if (!started)
			{
				started = true;
				OnStart();
			}
			resumed = true;
			OnResume();
			fragments?.Resume();
			Device.Print("activity: " + GetType().Name);
		}

		internal void Pause()
		{
			fragments?.Pause();
			resumed = false;
			OnPause();
		}

		internal void Stop()
		{
			if (!started)
				return;
			started = false;
			OnStop();
		}

		// Finished: gone from the stack; the activity under it comes back.
		internal void Destroy()
		{
			if (destroyed)
				return;
			finishing = destroyed = true;
			if (resumed)
				Pause();
			Stop();
			fragments?.Destroy();
			OnDestroy();
			foreach (var d in Device.dialogs.Where(d => d.Context == this).ToList())
				d.Dismiss();
			Device.activities.Remove(this);
			var top = Device.Current;
			if (top != null && !top.resumed)
				top.Resume();
		}

		// As on Android, an activity is paused while it gets a new intent.
		internal void NewIntent(Intent intent)
		{
			bool wasResumed = resumed;
			if (wasResumed)
				Pause();
			OnNewIntent(intent);
			if (wasResumed)
				Resume();
		}
	}

	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		internal bool cancelable = true;
		internal View view;
		IDialogInterfaceOnCancelListener cancelListener;
		IDialogInterfaceOnShowListener showListener;

		internal Dialog(Context context) { Context = context; }
		public Context Context { get; }
		public Window Window { get; } = new Window();
		public bool IsShowing { get; private set; }
		public event EventHandler CancelEvent;

		public void SetCancelable(bool flag) => cancelable = flag;
		/// <summary>
		/// Ignored; on Android, touching outside the dialog would cancel it when this is true.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel) { }
		public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => cancelListener = listener;
		public void SetOnShowListener(IDialogInterfaceOnShowListener listener) => showListener = listener;
		public View FindViewById(int id) => view?.FindViewById(id);

		// Shown: printed; the show listener is told from the queue, as Android does.
		public void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			Device.dialogs.Add(this);
			Device.Print(Describe());
			Device.Post(() => showListener?.OnShow(this));
		}

		public void Dismiss()
		{
			IsShowing = false;
			Device.dialogs.Remove(this);
		}

		public void Cancel()
		{
			if (!IsShowing)
				return;
			CancelEvent?.Invoke(this, EventArgs.Empty);
			cancelListener?.OnCancel(this);
			Dismiss();
		}

		internal virtual string Describe() => "dialog:";
	}

	public class AlertDialog : Dialog
	{
		internal string title, message;
		internal string[] items;
		internal int checkedItem = -1;
		internal EventHandler<DialogClickEventArgs> itemClick;
		internal readonly SortedDictionary<int, KeyValuePair<string, EventHandler<DialogClickEventArgs>>> buttons =
			new SortedDictionary<int, KeyValuePair<string, EventHandler<DialogClickEventArgs>>>();

		internal AlertDialog(Context context) : base(context) { }
		public void SetTitle(string title) => this.title = title;
		public void SetMessage(string message) => this.message = message;

		// which: -1 positive, -2 negative; the dialog closes after the click.
		internal void Click(int which)
		{
			buttons[which].Value?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

		internal void Choose(int item)
		{
			checkedItem = item;
			itemClick?.Invoke(this, new DialogClickEventArgs(item));
		}

		internal override string Describe() => "dialog: " + string.Join(" | ", new[] { title, message }
			.Concat(view == null ? Enumerable.Empty<string>() : Device.Texts(view))
			.Concat((items ?? new string[0]).Select((s, i) => i + "=" + s + (i == checkedItem ? "*" : "")))
			.Concat(buttons.Reverse().Select(b => (b.Key == -1 ? "yes=" : "no=") + b.Value.Key))
			.Where(s => !string.IsNullOrEmpty(s)));

		public class Builder : DialogBuilder<Builder, AlertDialog>
		{
			public Builder(Context context) : base(new AlertDialog(context)) { }
			/// <summary>
			/// The theme is ignored and the dialog is built as with the plain constructor.
			/// </summary>
			public Builder(Context context, int themeResId) : this(context) { }
		}
	}

	// The builder methods of Android.App.AlertDialog.Builder and Android.Support.V7.App.AlertDialog.Builder.
	public abstract class DialogBuilder<B, D> : Java.Lang.Object where B : DialogBuilder<B, D> where D : AlertDialog
	{
		readonly D dialog;
		internal DialogBuilder(D dialog) { this.dialog = dialog; }
		B Set(Action<D> set)
		{
			set(dialog);
			return (B)this;
		}
		string Text(int id) => dialog.Context.GetString(id);
		public B SetTitle(string title) => Set(d => d.title = title);
		public B SetTitle(int titleId) => SetTitle(Text(titleId));
		public B SetMessage(string message) => Set(d => d.message = message);
		public B SetMessage(int messageId) => SetMessage(Text(messageId));
		public B SetView(View view) => Set(d => d.view = view);
		public B SetCancelable(bool cancelable) => Set(d => d.cancelable = cancelable);
		public B SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(d => d.buttons[-1] = new KeyValuePair<string, EventHandler<DialogClickEventArgs>>(text, handler));
		public B SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(Text(textId), handler);
		public B SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(d => d.buttons[-2] = new KeyValuePair<string, EventHandler<DialogClickEventArgs>>(text, handler));
		public B SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(Text(textId), handler);
		public B SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler) => Set(d =>
		{
			d.items = items;
			d.checkedItem = checkedItem;
			d.itemClick = handler;
		});
		public D Create() => dialog;
		public D Show()
		{
			dialog.Show();
			return dialog;
		}
	}

	public enum ProgressDialogStyle { Spinner, Horizontal }

	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context) { view = new ProgressBar(context) { Id = Resource.Id.Progress }; }

		public static ProgressDialog Show(Context context, string title, string message)
		{
			var d = new ProgressDialog(context);
			d.SetTitle(title);
			d.SetMessage(message);
			d.Show();
			return d;
		}

		/// <summary>
		/// Ignored; the style never changes how the dialog is printed.
		/// </summary>
		public void SetProgressStyle(ProgressDialogStyle style) { }
		internal override string Describe() => "progress: " + message;
	}
}
