using Android.Widget;
using Xunit;

namespace WorkTime.Tests
{
	public class LogTests : DeviceTest
	{
		[Fact]
		public void TheLogPageShowsTheLogAfterARestart()
		{
			StartMain();
			StaticVoids.SaveLog("first line");
			// The app restarts in the same folder, so the log must come from disk.
			Host.Device.Stop();
			StartMain();
			Run("menu nav_log");
			Assert.Contains("first line", Find<EditText>("editTextLog").Text);
		}

		[Fact]
		public void RestartInTheMenuStartsTheMainActivityAgain()
		{
			StartMain();
			var before = App.MainActivity;
			Assert.Contains("activity: MainActivity", Run("tap imageButtonMenu", "menu restartApp"));
			// The restart gives a new MainActivity instance.
			Assert.NotSame(before, App.MainActivity);
		}
	}
}
