using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using Syncfusion.XlsIO;
using Xunit;

namespace WorkTime.Tests
{
	public class ReportsTests : DeviceTest
	{
		/// <summary>
		/// Reads the first worksheet, with its first row used as column names.
		/// </summary>
		static DataTable Sheet(string file, out IPictures pictures)
		{
			IWorksheet sheet = new ExcelEngine().Excel.Workbooks.Open(File.OpenRead(file)).Worksheets[0];
			pictures = sheet.Pictures;
			return sheet.ExportDataTable(sheet.Range, ExcelExportDataTableOptions.ColumnNames);
		}

		/// <summary>
		/// Inserts one shift for the given user. A null end leaves WorkEnd empty, which shows as no
		/// Departure and no Hours.
		/// </summary>
		void Shift(string user, DateTime start, DateTime? end) =>
			Sql("INSERT INTO TimeSheet (DateRow, UserName, Value1, WorkStart, WorkEnd, Host) VALUES (@p0, @p1, '1', @p2, @p3, 'WorkTime')",
				start.ToString("yyyy-MM-dd HH:mm:ss"), user, Unix(start), end == null ? (object)DBNull.Value : Unix(end.Value));

		/// <summary>
		/// This uses the same encoding as the app's WorkStart. For example, 1970-01-01 00:00 UTC
		/// gives 78319.
		/// </summary>
		static long Unix(DateTime t) => (long)t.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds + 78319;

		[Fact]
		public void TheMenuReportHoldsTodaysRowsAndAnEmptyPeriodSaysSo()
		{
			StartMain("Ann,1", "Bob,2");
			SetPref("ManualSendAccept", true);
			Resume();
			Shift("Ann", DateTime.Today.AddHours(8), DateTime.Today.AddHours(12.5));
			Shift("Bob", DateTime.Today.AddHours(9), null);
			string today = DateTime.Today.ToString("dd.MM.yyyy");
			Run("tap imageButtonMenu", "menu createReport", "choose 0");
			// The report is written on its own thread, so the test joins it before opening the
			// file.
			App._ThreadMakeReport.Join();

			DataTable table = Sheet(Path.Combine(Folder, "outbox", "WTR_WorkTime_" + today + "-" + today + ".xlsx"), out _);
			// Ann's shift runs from 08:00 to 12:30, which is 4.5 hours.
			Assert.Equal(new[] { "Ann|08:00|12:30|4.5", "Bob|09:00||" }, table.Rows.Cast<DataRow>().Select(r => r["Employee"] + "|" + r["Arrival"] + "|" + r["Departure"] + "|" + r["Hours"]));
			Run("tap imageButtonMenu", "menu createReport_Share", "choose 1");
			App._ThreadMakeReport.Join();
			Run("wait 100");
			Assert.Contains(App.MainActivity.GetString(Resource.String.Messages_11), Host.Device.Toasts);
		}

		[Fact]
		public void TheWebServerAnswersTheReportToTheRightPasswordOnly()
		{
			StartMain("Ann,1");
			SetPref("WebServerEnable", true);
			SetPref("WebPassword", "pw");
			Resume();
			Shift("Ann", DateTime.Today.AddHours(8), DateTime.Today.AddHours(9));
			string url = "http://127.0.0.1:43731/?from=" + DateTime.Today.ToString("dd.MM.yyyy") + "&to=" + DateTime.Today.ToString("dd.MM.yyyy") + "&password=";
			var web = new WebClient();
			// Polls for up to two seconds until the listener accepts connections.
			for (int i = 0; i < 20 && (App._HttpListener == null || !App._HttpListener.IsListening); i++)
				Run("wait 100");
			// PK is the zip signature that every xlsx file starts with.
			Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(web.DownloadData(url + "pw").Take(2).ToArray()));
			Assert.Contains("<Employee>Ann</Employee>", web.DownloadString(url + "pw&format=xml"));
			var refused = Assert.Throws<WebException>(() => web.DownloadData(url + "wrong"));
			Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
			Assert.Contains("wrong password", App.LogText);

			// a client that leaves while its report is written does not stop the server
			for (int i = 0; i < 20 && !App.LogText.Contains("Error web server"); i++, Run("wait 300"))
				using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", 43731) { LingerState = new System.Net.Sockets.LingerOption(true, 0) })
				{
					byte[] get = System.Text.Encoding.ASCII.GetBytes("GET " + new Uri(url + "pw").PathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
					client.GetStream().Write(get, 0, get.Length);
				}
			Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(web.DownloadData(url + "pw").Take(2).ToArray()));
			// An empty WebPassword refuses every request, including one with an empty password.
			SetPref("WebPassword", "");
			Resume();
			Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)Assert.Throws<WebException>(() => web.DownloadData(url)).Response).StatusCode);
		}

		[Fact]
		public void EmployeesExportedToUsersXlsComeBackWithTheirPhotos()
		{
			StartMain("Ann,1", "Drill,9,[object]");
			var jpeg = new MemoryStream();
			// A blank 30x40 JPEG is used, and its byte length must survive the export and the
			// import.
			new Bitmap(30, 40).Save(jpeg, ImageFormat.Jpeg);
			Sql("UPDATE Users SET Photo = @p0 WHERE UserName = 'Ann'", jpeg.ToArray());
			Resume();
			Run("menu nav_employees", "tap UsersLoadbtn");
			App._ThreadMakeReport.Join();
			Assert.True(File.Exists(Path.Combine(Folder, "outbox", "users.xls")));
			// The list is cleared before users.xls is picked, so every row below comes from the
			// file.
			Run("tap UsersbtnClear", "pick " + Path.Combine(Folder, "outbox", "users.xls"), "tap UsersHelpbtn", "tap UsersbtnSave", "tap btnSaveSettings", "wait 1100");
			Assert.Equal(new[] { "Ann|1||" + jpeg.Length, "Drill|9|[object]|" }, Query("SELECT UserName, Value1, Value2, length(Photo) FROM Users ORDER BY UserName").Select(r => string.Join("|", r)));
		}

		[Fact]
		public void PeriodsAreWholeDaysAndAShiftAcrossMidnightCountsItsHours()
		{
			StartMain();
			DateTime today = DateTime.Today;
			// Code 1 is yesterday. Code 3 is the last whole Monday-to-Sunday week. Code 5 is the
			// previous month from its 1st to its last day.
			StaticVoids.SetDates(1);
			Assert.Equal(new[] { today.AddDays(-1), today.AddDays(-1) }, new[] { App._FD, App._TD });
			StaticVoids.SetDates(3);
			Assert.Equal(DayOfWeek.Monday, App._FD.DayOfWeek);
			Assert.Equal(6, (App._TD - App._FD).Days);
			Assert.True(App._TD < today && App._TD >= today.AddDays(-7));
			StaticVoids.SetDates(5);
			Assert.Equal(new[] { 1, 1 }, new[] { App._FD.Day, App._TD.AddDays(1).Day });
			Assert.Equal(today.AddMonths(-1).Month, App._FD.Month);

			// The shift runs from 22:00 to 06:00. It counts 8 hours on the day it starts.
			Shift("Ann", today.AddDays(-1).AddHours(22), today.AddHours(6));
			HttpServer.WithPhoto = false;
			Assert.Equal(8.0, HttpServer.MakeReport(today.AddDays(-1), today.AddDays(-1)).Rows[0]["Hours"]);
		}
	}
}
