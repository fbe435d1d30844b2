using Android.Widget;
using Xunit;

namespace WorkTime.Tests
{
	public class StartTests : DeviceTest
	{
		[Fact]
		public void WizardAsksForEachPermissionThenOpensTheMainScreenAndIsSkippedNextTime()
		{
			// A fresh folder opens the wizard, which asks for storage, camera, then location.
			Assert.Contains("activity: PermissionWizardActivity", Host.Device.Start(Folder));
			Assert.Contains("permission? android.permission.WRITE_EXTERNAL_STORAGE", Run("tap ButtonPermissionWizardNext"));
			Assert.Contains("permission? android.permission.CAMERA", Run("button yes", "tap ButtonPermissionWizardNext"));
			Assert.Contains("permission? android.permission.ACCESS_FINE_LOCATION", Run("button yes", "tap ButtonPermissionWizardNext"));
			Run("button yes");
			// Falls back to Done because MainActivity may not exist yet while the wizard is shown.
			Assert.Equal(App.MainActivity?.GetString(Resource.String.Done) ?? "Done", Find<Button>("ButtonPermissionWizardNext").Text);
			Assert.Contains("activity: MainActivity", Run("tap ButtonPermissionWizardNext"));

			Host.Device.Stop();
			string again = Host.Device.Start(Folder);
			Assert.DoesNotContain("PermissionWizardActivity", again);
			Assert.Contains("activity: MainActivity", again);
		}

		[Fact]
		public void ADeniedPermissionKeepsTheWizardOnItsPage()
		{
			Host.Device.Start(Folder);
			Run("tap ButtonPermissionWizardNext", "button no");
			Assert.False(Find<Button>("ButtonPermissionWizardNext").Enabled);
			// After a denial, Next stays disabled and the next start opens the wizard again.
			Assert.Contains("activity: PermissionWizardActivity", Host.Device.Start(Folder));
		}
	}
}
