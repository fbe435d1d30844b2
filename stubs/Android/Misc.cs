// Stand-in for the small Android namespaces the app names: Manifest permissions, Android.Text, Android.Util,
// Android.Media (the speaker), Android.Provider (the device id), Android.Nfc (foreground dispatch), drawables
// (named by their resource), the soft keyboard; and empty types
// for namespaces the app only imports.
using System;
using System.IO;
using Android.Content;
using Android.Runtime;

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
			public const string Flashlight = "android.permission.FLASHLIGHT";
			public const string Nfc = "android.permission.NFC";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WakeLock = "android.permission.WAKE_LOCK";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}
}

namespace Android.Text
{
	public interface ISpannable : Java.Lang.ICharSequence { }

	public class SpannableString : Java.Lang.Object, ISpannable
	{
		readonly string text;
		public SpannableString(string source) { text = source; }
		public override string ToString() => text;
	}

	public interface IKeyListener : IJavaObject { }

	[Flags]
	public enum InputTypes { ClassText = 1, TextVariationPassword = 0x80 }
}

namespace Android.Text.Util
{
	[Flags]
	public enum MatchOptions { WebUrls = 1, EmailAddresses = 2, PhoneNumbers = 4, MapAddresses = 8, All = 15 }

	public static class Linkify
	{
		public static bool AddLinks(ISpannable text, MatchOptions mask) => true;
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod : IJavaObject { }

	public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
	{
		public static IMovementMethod Instance { get; } = new LinkMovementMethod();
	}

	public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod { }
}

namespace Android.Util
{
	public enum ComplexUnitType { Px, Dip, Sp }

	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density => 1;
	}

	public static class TypedValue
	{
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => unit == ComplexUnitType.Px ? value : value * metrics.Density;
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
		internal string Name;
		public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
	}
}

namespace Android.Nfc
{
	// The reader: `nfc HEX` hands a tag to the activity that enabled foreground dispatch (one does while it is resumed).
	public class NfcAdapter : Java.Lang.Object
	{
		public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED", ExtraId = "android.nfc.extra.ID";
		internal static Android.App.Activity Dispatch;
		public static NfcAdapter GetDefaultAdapter(Context context) => new NfcAdapter();
		public void EnableForegroundDispatch(Android.App.Activity activity, Android.App.PendingIntent intent, IntentFilter[] filters, string[][] techLists) => Dispatch = activity;

		public void DisableForegroundDispatch(Android.App.Activity activity)
		{
			if (Dispatch == activity)
				Dispatch = null;
		}
	}
}

namespace Android.Views.InputMethods
{
	public enum HideSoftInputFlags { None, ImplicitOnly, NotAlways }

	public class InputMethodManager : Java.Lang.Object
	{
		public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => true;
	}
}

namespace Android.Media
{
	public class MediaScannerConnection : Java.Lang.Object
	{
		public interface IOnScanCompletedListener : IJavaObject { }
		public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback) { }
	}

	// The device's speaker: playing prints the asset's file name.
	public class MediaPlayer : Java.Lang.Object
	{
		string file;
		public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length) { file = Path.GetFileName(fd.Path); }
		public void Prepare() { }
		public void Start() => Host.Device.Print("speaker: " + file);
		public void Reset() { file = null; }
		public void Release() { }
	}
}

namespace Android.Media.Audiofx
{
	public class AudioEffect : Java.Lang.Object { }
}

namespace Android.Views.Animations
{
	public class Animation : Java.Lang.Object { }
}

namespace Android.Database
{
	public interface ICursor : IJavaObject { }
}

namespace Android.Provider
{
	public class MediaStore : Java.Lang.Object { }

	public class Settings : Java.Lang.Object
	{
		public class Secure : Java.Lang.Object
		{
			public const string AndroidId = "android_id";

			// The device id: 16 hex digits made once for the device folder.
			public static string GetString(ContentResolver resolver, string name)
			{
				if (name != AndroidId)
					return null;
				string file = Path.Combine(Host.Device.Data, AndroidId);
				lock (typeof(Secure))
				{
					if (!File.Exists(file))
						File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
					return File.ReadAllText(file);
				}
			}
		}
	}
}
