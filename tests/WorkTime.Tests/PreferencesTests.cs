using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WorkTime.Tests
{
	public class PreferencesTests : DeviceTest
	{
		// The activation server's fixed address is never called: a closed local port refuses every pin.
		public PreferencesTests() => App.ActAdr = "http://127.0.0.1:9/";

		string S(int id) => App.MainActivity.GetString(id);

		[Fact]
		public void ASwitchATextAndAListShowWhenComingBackAndHoldAfterARestart()
		{
			StartMain();
			Run("menu nav_preferences", "tap EmailEnable", "tap EmailSets", "pref SourceEmailPass secret", "back", "tap RegistrationSets",
				"pref ManualEnable false", "pref WorkPeriod 1", "back", "tap OtherSets", "pref DeviceName Tab/1:", "menu nav_main", "wait 1100");
			Assert.Contains("SourceEmailPass EditTextPreference \"Email password\" \"******\" = secret", Run("menu nav_preferences", "tap EmailSets", "screen"));
			string registration = Run("menu nav_preferences", "tap RegistrationSets", "screen");
			Assert.Contains("ManualEnable SwitchPreferenceCompat \"Manual registration\" \"\" = false", registration);
			Assert.Contains("WorkPeriod ListPreference \"Shifts\" \"Shifts within one day\" = 1", registration);
			Assert.Contains("DeviceName EditTextPreference \"Device name\" \"Tab 1\"", Run("menu nav_preferences", "tap OtherSets", "screen"));
			Host.Device.Stop();
			// Overwriting the fields after the stop proves the values checked below are read back
			// from storage, not kept in memory.
			App.ManualEnable = true;
			App.WorkPeriod = App.SourceEmailPass = App.DeviceName = null;
			StartMain();
			Assert.Equal(new object[] { true, "secret", false, "1", "Tab 1" }, new object[] { App.EmailEnable, App.SourceEmailPass, App.ManualEnable, App.WorkPeriod, App.DeviceName });
		}

		[Fact]
		public void AWrongPinSaysPinCodeErrorAndAWellFormedOneIsRefusedKeepingTheLimitOfTen()
		{
			StartMain();
			// A malformed pin is rejected locally. A well-formed one reaches the closed port, is
			// refused, and the limit stays at 10.
			Assert.Contains("toast: " + S(Resource.String.PinCodeError), Run("menu nav_preferences", "tap OtherSets", "pref PinCode 12345"));
			Assert.Contains("\"" + S(Resource.String.PinCodeInstall) + " 10\"", Run("pref PinCode ABCDE-FGHIJ-KLMNO-PQRST", "screen"));
			Assert.Equal(0, App.UCount);
			Host.Device.Stop();
			StartMain();
			Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(App._dir.Path, "log.txt")), "Error activation").Count);
			Assert.Equal(0, App.UCount);
			// Eleven employees exceed the limit of ten, so saving must report Notcorrect_key.
			Run("menu nav_employees", "text UserslistText " + string.Join("\\n", Enumerable.Range(1, 11).Select(i => "N" + i + "," + i)));
			Assert.Contains(S(Resource.String.Notcorrect_key), Run("tap UsersbtnSave", "tap btnSaveSettings"));
		}

		[Fact]
		public void ThePasswordGuardsTheEmployeesLogAndPreferencesPagesAndBackNeverShowsThemAfterTheMainScreen()
		{
			StartMain();
			SetPref("PrefPassword", "1234");
			Resume();
			// Each pair is a menu item and the fragment number it opens. A wrong password falls
			// back to fragment 1.
			foreach (var page in new[] { ("nav_employees", 2), ("nav_log", 4), ("nav_preferences", 3) })
			{
				Run("menu " + page.Item1);
				Assert.True(App.IsLoginPageShow);
				Assert.Contains("toast: " + S(Resource.String.WrongPassword), Run("text PasswordEditText 0000", "button yes"));
				Assert.Equal(1, App.CurrentFragmentNumber);
				Run("menu " + page.Item1, "text PasswordEditText 1234", "button yes");
				Assert.Equal(page.Item2, App.CurrentFragmentNumber);
				Assert.False(App.IsLoginPageShow);
				// Resuming makes the next page ask for the password again.
				Resume();
			}
			Run("menu nav_preferences", "text PasswordEditText 1234", "button yes", "tap CameraSets", "menu nav_main", "wait 1100");
			// Back after the main screen must not bring the preferences page back.
			Assert.Contains("screen: none", Run("back", "screen"));
		}

		[Fact]
		public void KeepRowsCountZeroClearsTheHistoryAndKeepsTheOldValueOthersAreBounded()
		{
			StartMain("Ann,1");
			// KeepRowsCount is set to 2000 first, so the test can see that 0 clears the history
			// without replacing the stored value.
			Run("item listViewWorkers 0", "tap buttonIN", "menu nav_preferences", "tap OtherSets", "pref KeepRowsCount 2000");
			Assert.Single(Query("SELECT * FROM TimeSheet"));
			Assert.Contains("toast: " + S(Resource.String.HistoryWasCleared), Run("pref KeepRowsCount 0"));
			Assert.Empty(Query("SELECT * FROM TimeSheet"));
			Assert.Equal("2000", App.KeepRowsCount);
			Run("pref KeepRowsCount 500");
			// Values below 1000 are raised to 1000. A non-number becomes 100000.
			Assert.Equal("1000", App.KeepRowsCount);
			Run("pref KeepRowsCount many");
			Assert.Equal("100000", App.KeepRowsCount);
		}
	}
}
