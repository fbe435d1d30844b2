// Stand-in for Java.IO, Java.Util and Java.Text (Mono.Android): files, dates, time zones, locale and
// SimpleDateFormat on the .NET class library.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		public File(File parent, string child) : this(System.IO.Path.Combine(parent.Path, child)) { }
		public File(string parent, string child) : this(System.IO.Path.Combine(parent, child)) { }
		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);
		public string Name => System.IO.Path.GetFileName(Path);
		public bool IsDirectory => Directory.Exists(Path);
		public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);
		public bool Mkdirs()
		{
			if (Exists())
				return false;
			Directory.CreateDirectory(Path);
			return true;
		}
		public bool Delete()
		{
			if (System.IO.File.Exists(Path))
				System.IO.File.Delete(Path);
			else if (Directory.Exists(Path) && !Directory.EnumerateFileSystemEntries(Path).Any())
				Directory.Delete(Path);
			else
				return false;
			return true;
		}
		public File[] ListFiles() => IsDirectory ? Directory.GetFileSystemEntries(Path).Select(p => new File(p)).ToArray() : null;
		public override string ToString() => Path;
	}

	// An open file: the asset that MediaPlayer plays.
	public class FileDescriptor : Java.Lang.Object
	{
		internal string Path;
	}
}

namespace Java.Util
{
	public class Date : Java.Lang.Object
	{
		public Date(long milliseconds) { Time = milliseconds; }
		public long Time { get; }
	}

	public class TimeZone : Java.Lang.Object
	{
		internal TimeZoneInfo Info;
		public string ID => Info.Id;
		public static TimeZone Default => new TimeZone { Info = TimeZoneInfo.Local };
		public static TimeZone GetTimeZone(string id)
		{
			try { return new TimeZone { Info = TimeZoneInfo.FindSystemTimeZoneById(id) }; }
			catch (Exception) { return new TimeZone { Info = TimeZoneInfo.Utc }; }
		}
	}

	public class Locale : Java.Lang.Object
	{
		public static Locale Default => new Locale();
		public string Language
		{
			get
			{
				string l = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
				return l == "iv" ? "en" : l;
			}
		}
	}
}

namespace Java.Text
{
	// Patterns as the app writes them ("HH:mm", "dd.MM.yyyy HH:mm") mean the same in .NET.
	public class SimpleDateFormat : Java.Lang.Object
	{
		readonly string pattern;
		public SimpleDateFormat(string pattern) { this.pattern = pattern; TimeZone = Java.Util.TimeZone.Default; }
		public Java.Util.TimeZone TimeZone { get; set; }
		public string Format(Java.Util.Date date) =>
			TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeMilliseconds(date.Time).UtcDateTime, (TimeZone ?? Java.Util.TimeZone.Default).Info)
				.ToString(pattern, CultureInfo.InvariantCulture);
	}
}
