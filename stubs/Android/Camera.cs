// Stand-in for Android.Hardware.Camera (the old camera API) as far as the app asks it for preview sizes: the tablet
// has a back camera (id 0) and a front camera (id 1), each with a few fixed preview sizes.
using System.Collections.Generic;
using System.Linq;

namespace Android.Hardware
{
	public enum CameraFacing { Back, Front }

	public class Camera : Java.Lang.Object
	{
		static readonly int[][] sizes = { new[] { 1920, 1080, 1280, 720, 800, 600, 640, 480 }, new[] { 1600, 1200, 960, 720, 640, 480, 320, 240 } };
		readonly int id;
		Camera(int id) { this.id = id; }

		public static int NumberOfCameras => 2;
		public static void GetCameraInfo(int cameraId, CameraInfo cameraInfo) => cameraInfo.Facing = (CameraFacing)cameraId;
		public static Camera Open(int cameraId) => new Camera(cameraId);
		public Parameters GetParameters() => new Parameters { SupportedPreviewSizes = Enumerable.Range(0, 4).Select(i => new Size { Width = sizes[id][2 * i], Height = sizes[id][2 * i + 1] }).ToList() };
		public void Release() { }

		public class CameraInfo : Java.Lang.Object { public CameraFacing Facing { get; set; } }
		public class Parameters : Java.Lang.Object { public IList<Size> SupportedPreviewSizes { get; internal set; } }
		public class Size : Java.Lang.Object { public int Width { get; set; } public int Height { get; set; } }
	}
}
