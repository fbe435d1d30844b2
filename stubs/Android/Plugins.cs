// Stand-in for Plugin.Permissions, Plugin.CurrentActivity and Plugin.Geolocator (Android-only packages):
// permissions are the device's (Host.Device), the GPS fix is the one the console sets with `gps LAT LON`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Plugin.Permissions.Abstractions;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Permissions.Abstractions
{
	public enum Permission { Camera, Location, Storage }
	public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }

	public interface IPermissions
	{
		Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
		Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
	}
}

namespace Plugin.Permissions
{
	public static class CrossPermissions
	{
		public static IPermissions Current => PermissionsImplementation.Current;
	}

	public class PermissionsImplementation : IPermissions
	{
		public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

		static string[] Names(Permission p) =>
			p == Permission.Camera ? new[] { Android.Manifest.Permission.Camera } :
			p == Permission.Location ? new[] { Android.Manifest.Permission.AccessFineLocation } :
			new[] { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage };

		static PermissionStatus Status(bool granted) => granted ? PermissionStatus.Granted : PermissionStatus.Denied;

		public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) =>
			Task.FromResult(Status(Names(permission).All(Host.Device.IsGranted)));

		// Asks only for what is not granted yet; the task ends when the console answers the dialog.
		public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
		{
			var names = permissions.SelectMany(Names).Where(n => !Host.Device.IsGranted(n)).ToArray();
			bool granted = names.Length == 0 || await Host.Device.RequestPermissions(names).ConfigureAwait(false);
			return permissions.ToDictionary(p => p, p => Status(granted));
		}

		public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
	}
}

namespace Plugin.CurrentActivity
{
	public class CrossCurrentActivity
	{
		public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
		public Activity Activity { get; set; }
		public void Init(Activity activity, Bundle bundle) { Activity = activity; }
	}
}

namespace Plugin.Geolocator.Abstractions
{
	public class Position
	{
		public double Latitude, Longitude;
		public DateTimeOffset Timestamp;
	}

	public interface IGeolocator
	{
		double DesiredAccuracy { get; set; }
		Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
	}
}

namespace Plugin.Geolocator
{
	public static class CrossGeolocator
	{
		public static IGeolocator Current { get; } = new Gps();

		class Gps : IGeolocator
		{
			public double DesiredAccuracy { get; set; }

			// The console's fix; without one, waits for it until the timeout.
			public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
			{
				var waited = Stopwatch.StartNew();
				while (Host.Device.Latitude == null || Host.Device.Longitude == null)
				{
					if (waited.Elapsed > timeout)
						throw new TimeoutException();
					await Task.Delay(100, token ?? CancellationToken.None).ConfigureAwait(false);
				}
				return new Position { Latitude = Host.Device.Latitude.Value, Longitude = Host.Device.Longitude.Value, Timestamp = DateTimeOffset.UtcNow };
			}
		}
	}
}
