// Stand-in for ZXing.Net.Mobile as this app uses it (the maker's fork: the camera frame comes with the result):
// while it scans, the console's `scan TEXT [JPEG]` is the barcode read and `frame JPEG` the camera picture.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Host.Imaging;

namespace ZXing
{
	public class Result
	{
		public string Text;
		public YuvImage SourceYuv;
		public int SourceWidth, SourceHeight;
	}

	public enum BarcodeFormat { QR_CODE, EAN_13, All_1D }
}

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions
	{
		public List<BarcodeFormat> PossibleFormats;
		public bool UseFrontCameraIfAvailable, UseHighResolution, GetPhotoWithResult;
		public int DelayBetweenContinuousScans;
	}

	public class ZXingScannerFragment : Android.Support.V4.App.Fragment
	{
		public bool UseCustomOverlayView;
		public View CustomOverlayView;
		Action<Result> callback;
		Action<string, byte[]> scanner;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// The view holds only the custom overlay and no camera preview, unlike the library's
			// fragment, which shows the preview under the overlay.
			var frame = new FrameLayout(Activity);
			if (UseCustomOverlayView && CustomOverlayView != null)
				frame.AddView(CustomOverlayView);
			return frame;
		}

		// The camera stops when the fragment goes, not while the activity only pauses (an NFC intent).
		public override void OnDestroy()
		{
			StopScanning();
			base.OnDestroy();
		}

		public void StartScanning(Action<Result> callback, MobileBarcodeScanningOptions options)
		{
			this.callback = callback;
			Host.Device.Print("camera: scanning, " + (options.UseFrontCameraIfAvailable ? "front" : "back"));
			var last = DateTime.MinValue;
			Host.Device.Scanner = scanner = (text, jpeg) =>
			{
				if ((DateTime.Now - last).TotalMilliseconds < options.DelayBetweenContinuousScans)
				{
					Host.Device.Print("scan: too soon after the last read, not read");
					return;
				}
				last = DateTime.Now;
				Deliver(text, jpeg);
			};
		}

		public void StopScanning()
		{
			callback = null;
			if (Host.Device.Scanner == scanner)
				Host.Device.Scanner = null;
		}

		// The current frame as a result "CurrentImage", with the camera's next preview frame (40 ms); nothing without a frame.
		public void GetCurrentImage()
		{
			if (Host.Device.Frame != null)
				Deliver("CurrentImage", Host.Device.Frame, 40);
		}

		// The frame is converted here (a bad JPEG fails the console's command); the callback runs on a camera thread.
		void Deliver(string text, byte[] jpeg, int delay = 0)
		{
			var c = callback;
			if (c == null)
				return;
			var r = new Result { Text = text };
			if (jpeg != null)
				r.SourceYuv = new YuvImage(Yuv.FromJpeg(jpeg, out r.SourceWidth, out r.SourceHeight), ImageFormatType.Nv21, r.SourceWidth, r.SourceHeight, null);
			new Thread(() =>
			{
				Thread.Sleep(delay);
				c(r);
			}).Start();
		}
	}
}

namespace ZXing.Net.Mobile.Android
{
	public static class PermissionsHandler
	{
		public static bool NeedsPermissionRequest(Context context) => !Host.Device.IsGranted(global::Android.Manifest.Permission.Camera);
		public static Task<bool> RequestPermissionsAsync(Activity activity) => Host.Device.RequestPermissions(new[] { global::Android.Manifest.Permission.Camera });
	}
}
