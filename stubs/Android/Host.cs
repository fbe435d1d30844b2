// Stand-in for the device itself: the UI thread (a looper with a message queue), the activity stack, the open
// dialogs and popups, permissions, and the state the console sets (folder, GPS, camera frame, scanner, picked
// file). The console (stubs/Device) and the tests drive the app through this class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;

namespace Host
{
	public static partial class Device
	{
		// The device folder: sdcard/, data/ (preferences, permissions, device id), outbox/.
		public static string Folder;
		public static string SdCard => Path.Combine(Folder, "sdcard");
		public static string Data => Path.Combine(Folder, "data");
		public static string Outbox => Path.Combine(Folder, "outbox");

		// Console mode: printed lines also go to standard output as they come.
		public static bool Echo;
		static readonly StringBuilder output = new StringBuilder();

		// One printed line of output; Execute returns the lines printed while it ran.
		public static void Print(string line)
		{
			lock (output)
			{
				output.AppendLine(line);
				if (Echo)
					Console.WriteLine(line);
			}
		}

		public static readonly List<string> Toasts = new List<string>();

		/// <summary>
		/// Toasts are kept in a list and printed, not shown on screen and timed out as on Android.
		/// </summary>
		internal static void Toast(string text)
		{
			lock (Toasts)
				Toasts.Add(text);
			Print("toast: " + text);
		}

		// UI thread: messages by due time; its SynchronizationContext posts to the queue.
		static readonly List<KeyValuePair<long, Action>> queue = new List<KeyValuePair<long, Action>>();
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static Thread ui;
		static bool busy;
		static long ran;

		internal static bool OnUiThread => Thread.CurrentThread == ui;

		public static void Post(Action action) => PostDelayed(action, 0);

		public static void PostDelayed(Action action, long ms)
		{
			lock (queue)
			{
				long due = clock.ElapsedMilliseconds + ms;
				queue.Insert(queue.FindLastIndex(m => m.Key <= due) + 1, new KeyValuePair<long, Action>(due, action));
				Monitor.PulseAll(queue);
			}
		}

		// An exception out of app code is printed like a crash log; the looper goes on.
		static void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new UiContext());
			while (true)
			{
				Action action;
				lock (queue)
				{
					busy = false;
					for (long wait; (wait = queue.Count == 0 ? Timeout.Infinite : queue[0].Key - clock.ElapsedMilliseconds) > 0 || queue.Count == 0;)
						Monitor.Wait(queue, (int)wait);
					action = queue[0].Value;
					queue.RemoveAt(0);
					busy = true;
					ran++;
				}
				// Printing the exception and taking the next message differs from Android, where
				// an uncaught exception on the main thread ends the app process.
				try { action(); }
				catch (Exception e) { Print("crash: " + e); }
			}
		}

		class UiContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));
		}

		// Idle: nothing running and nothing due, for 50 ms on end (time for work handed to other threads to come back).
		static void WaitIdle()
		{
			var limit = clock.ElapsedMilliseconds + 60000;
			for (long seen = -1; ;)
			{
				lock (queue)
				{
					while (busy || queue.Count > 0 && queue[0].Key <= clock.ElapsedMilliseconds)
					{
						if (clock.ElapsedMilliseconds > limit)
						{
							Print("error: the UI thread is stuck");
							return;
						}
						Monitor.Wait(queue, 10);
					}
					if (seen == ran)
						return;
					seen = ran;
				}
				Thread.Sleep(50);
			}
		}

		// Activities, bottom to top; the top one that is not finishing is the current one.
		internal static readonly List<Activity> activities = new List<Activity>();
		internal static readonly List<Dialog> dialogs = new List<Dialog>();
		internal static PopupMenu popupMenu;
		internal static PopupWindow popupWindow;

		public static Activity Current => activities.LastOrDefault(a => !a.finishing);

		// Starts an activity (a single-top one already on top gets the intent): the resumed one pauses, the new one is created and resumed (unless it finished in OnCreate).
		internal static void Launch(Intent intent) => Post(() =>
		{
			if (Current is Activity top && top.GetType() == intent.Type && intent.Type.GetCustomAttribute<ActivityAttribute>().LaunchMode == LaunchMode.SingleTop)
			{
				top.NewIntent(intent);
				return;
			}
			var below = activities.ToList();
			foreach (var b in below.Where(b => b.resumed))
				b.Pause();
			var a = (Activity)Activator.CreateInstance(intent.Type);
			a.Intent = intent;
			activities.Add(a);
			a.Create();
			if (a.finishing)
			{
				a.Destroy();
				return;
			}
			a.Resume();
			foreach (var b in below)
				b.Stop();
		});

		// Starts the app's MainLauncher activity in a fresh device state kept in folder; returns what was printed.
		public static string Start(string folder)
		{
			if (ui == null)
			{
				ui = new Thread(Loop) { IsBackground = true, Name = "main" };
				ui.Start();
				AppDomain.CurrentDomain.UnhandledException += (s, e) => Print("crash: " + e.ExceptionObject);
			}
			Stop();
			Folder = Path.GetFullPath(folder);
			foreach (var d in new[] { SdCard, Data, Outbox })
				Directory.CreateDirectory(d);
			lock (Granted)
			{
				Granted.Clear();
				if (File.Exists(GrantedFile))
					Granted.UnionWith(File.ReadAllLines(GrantedFile));
			}
			lock (Toasts)
				Toasts.Clear();
			Latitude = Longitude = null;
			Frame = null;
			Scanner = null;
			PickedFile = null;
			Prefs.Default = null;
			lock (output)
				output.Clear();
			var main = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "Android")).SelectMany(a => a.GetTypes())
				.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true) ?? throw new InvalidOperationException("no MainLauncher activity loaded");
			Launch(new Intent(Application.Context, main));
			WaitIdle();
			lock (output)
				return output.ToString();
		}

		// Destroys the activities and closes what is open; the UI thread stays for the next Start.
		public static void Stop()
		{
			if (ui == null)
				return;
			Post(() =>
			{
				foreach (var a in activities)
					a.finishing = true;
				foreach (var a in activities.AsEnumerable().Reverse().ToList())
					a.Destroy();
				dialogs.Clear();
				popupMenu = null;
				popupWindow = null;
			});
			WaitIdle();
			lock (queue)
				queue.Clear();
			lock (asks)
				asks.Clear();
		}

		// A view by id name on the current screen: open dialogs first, then the popup window, then the activity.
		public static T Find<T>(string idName) where T : View => Find(idName) as T;

		internal static View Find(string idName)
		{
			int id = ResTable.Id("id", idName);
			return id == 0 ? null : dialogs.AsEnumerable().Reverse().Select(d => d.view).Concat(new[] { popupWindow?.ContentView, Current?.content })
				.Select(v => v?.FindViewById(id)).FirstOrDefault(v => v != null);
		}

		// Android permission names (Android.Manifest.Permission.*) that the user granted; kept in Data.
		public static readonly HashSet<string> Granted = new HashSet<string>();
		static string GrantedFile => Path.Combine(Data, "permissions");
		static readonly List<KeyValuePair<string[], TaskCompletionSource<bool>>> asks = new List<KeyValuePair<string[], TaskCompletionSource<bool>>>();

		public static bool IsGranted(string permission)
		{
			lock (Granted)
				return Granted.Contains(permission);
		}

		// Shows the system permission dialog; the task ends when the console answers `button yes|no`.
		public static Task<bool> RequestPermissions(string[] permissions)
		{
			var names = permissions.Where(p => !IsGranted(p)).ToArray();
			if (names.Length == 0)
				return Task.FromResult(true);
			var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (asks)
			{
				asks.Add(new KeyValuePair<string[], TaskCompletionSource<bool>>(names, answer));
				if (asks.Count == 1)
					Ask();
			}
			return answer.Task;
		}

		static void Ask()
		{
			foreach (var p in asks[0].Key)
				Print("permission? " + p);
		}

		static bool Answer(bool yes)
		{
			KeyValuePair<string[], TaskCompletionSource<bool>> a;
			lock (asks)
			{
				if (asks.Count == 0)
					return false;
				a = asks[0];
				asks.RemoveAt(0);
				if (yes)
					lock (Granted)
					{
						// One answer grants or denies every name in the request together, unlike
						// Android, which asks about each permission group on its own.
						Granted.UnionWith(a.Key);
						File.WriteAllLines(GrantedFile, Granted);
					}
				if (asks.Count > 0)
					Ask();
			}
			a.Value.SetResult(yes);
			return true;
		}

		// GPS position set by `gps LAT LON`; null until then.
		public static double? Latitude, Longitude;
		// Camera frame (JPEG bytes) set by `frame JPEG`, or the JPEG given with `scan TEXT JPEG`.
		public static byte[] Frame;
		// Set by the scanner stand-in while it scans: `scan TEXT` calls it with the text and the frame.
		public static Action<string, byte[]> Scanner;
		// File chosen by `pick FILE` for the file picker.
		public static string PickedFile;
	}
}
