using System;
using System.Linq;
using Android.Widget;
using Xunit;

namespace WorkTime.Tests
{
	public class MainScreenTests : DeviceTest
	{
		Button In => Find<Button>("buttonIN");
		Button Out => Find<Button>("buttonOUT");
		int History => Find<ListView>("listViewHistory").Adapter.Count;

		[Fact]
		public void InStoresARowOutCompletesItAndTheButtonsFollow()
		{
			StartMain("Ann,1", "Bob,2");
			Run("item listViewWorkers 0");
			Assert.True(In.Enabled);
			Assert.False(Out.Enabled);

			Run("tap buttonIN");
			object[] row = Query("SELECT UserName, Value1, Host, WorkStart, WorkEnd, DateRow, IP, Sent FROM TimeSheet").Single();
			Assert.Equal(new object[] { "Ann", "1", "WorkTime" }, row.Take(3));
			// WorkStart must fall within the last five seconds of Now, which leaves room for the
			// tap and the query.
			Assert.InRange((long)row[3], Now - 5, Now);
			Assert.Equal(DBNull.Value, row[4]);
			Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)row[5]);
			Assert.Equal(App.CurrentIP, row[6]);
			Assert.Equal("0", row[7]);
			Assert.False(In.Enabled);
			Assert.True(Out.Enabled);
			Assert.Equal(1, History);

			Run("tap buttonOUT");
			Assert.InRange((long)Query("SELECT WorkEnd FROM TimeSheet").Single()[0], Now - 5, Now);
			Assert.Equal(2, History);

			// Choosing another worker and coming back must reset the buttons, because this
			// worker's only row now has a WorkEnd.
			Run("item listViewWorkers 1", "item listViewWorkers 0");
			Assert.True(In.Enabled);
			Assert.False(Out.Enabled);
		}

		[Fact]
		public void RoundTimeTakesAnInAfter23ToTheNextMidnight()
		{
			// Skips the first and last minute of the hour, so the UTC hour read below still holds
			// when In is tapped.
			while (DateTime.UtcNow.Minute == 0 || DateTime.UtcNow.Minute == 59)
				System.Threading.Thread.Sleep(1000);
			// the local time is 23:xx in this zone
			int offset = (23 - DateTime.UtcNow.Hour + 24) % 24, west = offset > 14 ? 24 - offset : 0;
			string zone = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", west > 0 ? "Etc/GMT+" + west : "Etc/GMT-" + offset);
			// Without clearing the cache, DateTime would keep the old zone. The finally block
			// restores the zone so later tests see the original one.
			TimeZoneInfo.ClearCachedData();
			try
			{
				StartMain("Ann,1");
				SetPref("RoundTime", true);
				Resume();
				Run("item listViewWorkers 0", "tap buttonIN");
				DateTime midnight = DateTime.Today.AddDays(1);
				// WorkStart uses the same encoding as storage: UTC Unix seconds of the rounded
				// midnight plus 78319.
				Assert.Equal(new object[] { midnight.ToString("yyyy-MM-dd HH:mm:ss"), (long)midnight.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds + 78319 },
					Query("SELECT DateRow, WorkStart FROM TimeSheet").Single());
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}

		[Fact]
		public void ANameOrCodeTypedWithEnterRegistersAndSearchFilters()
		{
			StartMain("Ann,1", "Bob,2");
			Run("text editTextSearchUser 2", "enter editTextSearchUser");
			Assert.Equal("Bob", Query("SELECT UserName FROM TimeSheet").Single()[0]);

			Run("text editTextSearchUser an", "tap buttonSearch");
			Assert.Equal(1, Find<ListView>("listViewWorkers").Adapter.Count);
			Run("tap buttonClearSearch");
			Assert.Equal(2, Find<ListView>("listViewWorkers").Adapter.Count);
		}

		[Fact]
		public void ARegistrationUnder60SecondsOldIsUndone()
		{
			StartMain("Ann,1");
			// the undo window counts from the registration's minute
			while (DateTime.Now.Second > 45)
				System.Threading.Thread.Sleep(500);
			Run("item listViewWorkers 0", "tap buttonIN", "tap buttonOUT");
			// The first undo only clears WorkEnd and enables Out again. The second undo below
			// removes the row.
			Assert.Contains("dialog:", Run("hold listViewHistory 1"));
			Run("button yes");
			Assert.Equal(DBNull.Value, Query("SELECT WorkEnd FROM TimeSheet").Single()[0]);
			Assert.True(Out.Enabled);

			Run("hold listViewHistory 0", "button yes");
			Assert.Empty(Query("SELECT * FROM TimeSheet"));
			Assert.True(In.Enabled);
		}

		[Fact]
		public void AnOlderRegistrationIsNotUndone()
		{
			StartMain("Ann,1");
			// Sixty-one seconds is just past the 60-second undo window, so holding this row must
			// not open a dialog.
			Sql("INSERT INTO TimeSheet (DateRow, UserName, WorkStart) VALUES (@p0, 'Ann', @p1)", DateTime.Now.AddSeconds(-61).ToString("yyyy-MM-dd HH:mm:ss"), Now - 61);
			Run("item listViewWorkers 0");
			Assert.Equal(1, History);
			Assert.DoesNotContain("dialog:", Run("hold listViewHistory 0"));
		}

		[Fact]
		public void AnObjectAsksWhoTakesAndWhoReturnsIt()
		{
			StartMain("Drill,9,[object]", "Ann,1", "Bob,2");
			Run("item listViewWorkers 0");
			Assert.Contains("Ann", Run("tap buttonIN"));
			Run("wait 4000", "choose 1", "button yes");
			// The taker goes to Value4 and the returner to Value5, under the object's name.
			Assert.Equal(new object[] { "Drill", "Bob" }, Query("SELECT UserName, Value4 FROM TimeSheet").Single());

			Run("wait 5000", "tap buttonOUT", "choose 0", "button yes");
			Assert.Equal("Ann", Query("SELECT Value5 FROM TimeSheet").Single()[0]);
		}
	}
}
