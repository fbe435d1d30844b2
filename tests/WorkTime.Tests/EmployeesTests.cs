using System.Linq;
using Android.Widget;
using Syncfusion.XlsIO;
using Xunit;

namespace WorkTime.Tests
{
	public class EmployeesTests : DeviceTest
	{
		[Fact]
		public void EmployeesAreAddedEditedDeletedAndSavedToTheMainScreen()
		{
			StartMain();
			// Lines are separated by a written \n, and the empty line is skipped, which gives four
			// names.
			Run("menu nav_employees", "text UsernameEditText Ann,1", "tap UsersbtnSave", "text UserslistText Bob,2\\nCid,3\\n\\nDan,4", "tap UsersbtnSave");
			Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan" }, App.tableItemsUsers.Select(u => u[0]));
			// The second delete, with Cid gone, removes nothing: Dan stays.
			Run("item Users_list 1", "text UsernameEditText Bobby,22", "tap UsersbtnEdit", "item Users_list 2", "tap UsersbtnDelete", "tap UsersbtnDelete");
			Run("tap btnSaveSettings", "wait 1100");

			Assert.Equal(new[] { "Ann|1", "Bobby|22", "Dan|4" }, Query("SELECT UserName, Value1 FROM Users ORDER BY UserName").Select(r => r[0] + "|" + r[1]));
			Assert.Equal(3, Find<ListView>("listViewWorkers").Adapter.Count);
		}

		[Fact]
		public void AnEmployeeSavedAgainShowsTodaysTimesOnTheMainScreen()
		{
			StartMain("Ann,1");
			SetPref("WorkPeriod", "1");
			// Ann is deleted and added again after her IN; the main screen still shows her time.
			Run("item listViewWorkers 0", "tap buttonIN", "menu nav_employees", "item Users_list 0", "tap UsersbtnDelete",
				"text UsernameEditText Ann,1", "tap UsersbtnSave", "tap btnSaveSettings", "wait 1100");

			long start = (long)Query("SELECT WorkStart FROM TimeSheet").Single()[0];
			// Subtracting 78319 turns the stored time back into Unix time.
			Assert.Contains("| Ann | " + System.DateTimeOffset.FromUnixTimeSeconds(start - 78319).ToLocalTime().ToString("HH:mm"), Run("screen"));
		}

		[Fact]
		public void AnXlsxFileGivesANumericCodeWholeAndATextCodeAsWritten()
		{
			StartMain();
			IWorkbook book = new ExcelEngine().Excel.Workbooks.Create(1);
			IRange cells = book.Worksheets[0].Range;
			cells["A1"].Text = "Name";
			cells["A2"].Text = "Ann";
			// A 13-digit number must come back as written, with no exponent; the text "0012" keeps
			// its zeros.
			cells["B2"].Number = 4601234567890;
			cells["A3"].Text = "Bob";
			cells["B3"].Text = "0012";
			string file = System.IO.Path.Combine(Folder, "users.xlsx");
			using (var f = System.IO.File.Create(file))
				book.SaveAs(f);
			Run("menu nav_employees", "pick " + file, "tap UsersHelpbtn", "tap UsersbtnSave", "tap btnSaveSettings", "wait 1100");
			Assert.Equal(new[] { "Ann|4601234567890", "Bob|0012" }, Query("SELECT UserName, Value1 FROM Users ORDER BY UserName").Select(r => r[0] + "|" + r[1]));
		}

		[Fact]
		public void SavingNoEmployeesSaysNoUser()
		{
			StartMain("Ann,1");
			Run("menu nav_employees", "tap UsersbtnClear");
			Assert.Contains("toast: " + App.MainActivity.GetString(Resource.String.NoUser), Run("tap btnSaveSettings"));
			// Ann's row stays, so saving an empty list changes nothing.
			Assert.Single(Query("SELECT * FROM Users"));
		}

		[Fact]
		public void AnEleventhEmployeeNeedsALicence()
		{
			StartMain();
			Run("menu nav_employees", "text UserslistText " + string.Join("\\n", Enumerable.Range(1, 11).Select(i => "Name" + i + "," + i)), "tap UsersbtnSave");
			Assert.Equal(11, App.tableItemsUsers.Count);
			// With eleven employees the licence question comes and nothing is saved.
			Assert.Contains(App.MainActivity.GetString(Resource.String.Notcorrect_key), Run("tap btnSaveSettings"));
			Assert.Empty(Query("SELECT * FROM Users"));
			// After "yes" a twelfth entry is not taken; the list stays at eleven.
			Run("button yes", "text UsernameEditText Name12,12", "tap UsersbtnSave");
			Assert.Equal(11, App.tableItemsUsers.Count);
		}
	}
}
