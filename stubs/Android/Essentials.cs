// Stand-in for Xamarin.Essentials: Share and Launcher copy the file into the device's outbox and print its name,
// FilePicker returns the file the console named with `pick FILE`, TextToSpeech prints what it says.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public class FileBase
	{
		public FileBase(string fullPath) { FullPath = Path.GetFullPath(fullPath); }
		public string FullPath { get; }
		public string FileName => Path.GetFileName(FullPath);
	}

	public class ShareFile : FileBase { public ShareFile(string fullPath) : base(fullPath) { } }
	public class ReadOnlyFile : FileBase { public ReadOnlyFile(string fullPath) : base(fullPath) { } }
	public class FileResult : FileBase { public FileResult(string fullPath) : base(fullPath) { } }

	public class ShareFileRequest
	{
		public string Title;
		public ShareFile File;
	}

	public class OpenFileRequest
	{
		public ReadOnlyFile File;
	}

	static class Outbox
	{
		internal static Task Put(string verb, FileBase file)
		{
			Directory.CreateDirectory(Host.Device.Outbox);
			File.Copy(file.FullPath, Path.Combine(Host.Device.Outbox, file.FileName), true);
			Host.Device.Print(verb + ": " + file.FileName);
			return Task.CompletedTask;
		}
	}

	public static class Share
	{
		public static Task RequestAsync(ShareFileRequest request) => Outbox.Put("share", request.File);
	}

	public static class Launcher
	{
		public static Task OpenAsync(OpenFileRequest request) => Outbox.Put("open", request.File);
	}

	public enum DevicePlatform { Android }

	public class FilePickerFileType
	{
		public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) { }
	}

	public class PickOptions
	{
		public string PickerTitle;
		public FilePickerFileType FileTypes;
	}

	public static class FilePicker
	{
		// Each `pick FILE` answers one picker.
		public static Task<FileResult> PickAsync(PickOptions options = null)
		{
			string file = Host.Device.PickedFile;
			Host.Device.PickedFile = null;
			if (file == null)
				Host.Device.Print("picker: cancelled");
			return Task.FromResult(file == null ? null : new FileResult(file));
		}
	}

	public static class TextToSpeech
	{
		public static Task SpeakAsync(string text)
		{
			Host.Device.Print("speech: " + text);
			return Task.CompletedTask;
		}
	}
}
