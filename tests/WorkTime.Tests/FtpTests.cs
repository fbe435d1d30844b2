using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Syncfusion.XlsIO;
using Xunit;

namespace WorkTime.Tests
{
	// The servers .ci/run starts: pyftpdlib serving /tmp/worktime-ftp, samba sharing /tmp/worktime-smb/share.
	public class FtpTests : DeviceTest
	{
		const string FtpDir = "/tmp/worktime-ftp", Share = "/tmp/worktime-smb/share";
		/// <summary>
		/// The picture's byte length is later compared with length(Photo) in the database.
		/// </summary>
		readonly byte[] jpeg = Jpeg();

		static byte[] Jpeg()
		{
			var m = new MemoryStream();
			new Bitmap(30, 40).Save(m, ImageFormat.Jpeg);
			return m.ToArray();
		}

		void Connect(string folder, string address, string user)
		{
			SetPref("FTPEnable", true);
			SetPref("FTPUserLoadManual", true);
			SetPref("FTPOrFolder", folder);
			SetPref(folder == "1" ? "FTPaddress" : "NetworkFolder", address);
			SetPref("FTPuser", user);
			SetPref("FTPpassword", "secret1");
			Resume();
		}

		string Sent(string dir, string name, string extension)
		{
			// Sent files are named <name>_WorkTime_<RNDID><extension>.
			string file = Path.Combine(dir, name + "_WorkTime_" + App.RNDID + extension);
			// The file gets up to 50 × 100 ms = 5 s to appear. The upload thread is then joined so
			// the file is complete before it is read.
			for (int i = 0; i < 50 && !File.Exists(file); i++)
				Run("wait 100");
			App._ThreadStartFTPServer.Join();
			return file;
		}

		static string Employees(string file)
		{
			IWorksheet sheet = new ExcelEngine().Excel.Workbooks.Open(File.OpenRead(file)).Worksheets[0];
			// The first row gives the column names; the Employee column is joined with commas.
			return string.Join(",", sheet.ExportDataTable(sheet.Range, ExcelExportDataTableOptions.ColumnNames).Rows.Cast<System.Data.DataRow>().Select(r => r["Employee"]));
		}

		// users.xls as StaticVoids.SaveUsersList writes it: Ann with a photo, Bob without.
		void UsersXls(string dir)
		{
			IApplication excel = new ExcelEngine().Excel;
			// Excel 97-2003, as the .xls name needs.
			excel.DefaultVersion = ExcelVersion.Excel97to2003;
			IWorkbook book = excel.Workbooks.Create(1);
			IWorksheet sheet = book.Worksheets[0];
			string[] cells = { "Name", "Code", "Ann", "1", "Bob", "2" };
			for (int i = 0; i < cells.Length; i++)
				sheet.Range[i / 2 + 1, i % 2 + 1].Text = cells[i];
			// Column 3 is widened and row 2 made taller to hold Ann's picture, which goes at row
			// 2, column 3.
			sheet.SetColumnWidth(3, 12);
			sheet.SetRowHeightInPixels(2, 100);
			sheet.Pictures.AddPicture(2, 3, new MemoryStream(jpeg));
			using (FileStream f = File.Create(Path.Combine(dir, "users.xls")))
				book.SaveAs(f);
		}

		string UpdateEmployees()
		{
			// The updateUsers entry shows only once FTP is set up; before that it is absent.
			Assert.Contains("menu: updateUsers", Run("tap imageButtonMenu", "screen"));
			Run("menu updateUsers");
			// The load thread is joined so the Users table is final before it is read.
			App._ThreadLoadUsers.Join();
			return Run("wait 1100", "screen");
		}

		/// <summary>
		/// length(Photo) is null for an employee without a photo, which gives "Bob:".
		/// </summary>
		string Users => string.Join(",", Query("SELECT UserName, length(Photo) FROM Users ORDER BY UserName").Select(r => r[0] + ":" + r[1]));

		[Fact]
		public void AnInSendsTheMonthsReportToTheFtpServerNamedByDayAndFormat()
		{
			StartMain("Ann,1", "Bob,2");
			Connect("1", "127.0.0.1/reports", "ftptest");
			string dir = Path.Combine(FtpDir, "reports"), month = DateTime.Now.ToString("MM.yyyy");
			Run("item listViewWorkers 0", "tap buttonIN");
			Assert.Equal("Ann", Employees(Sent(dir, month, ".xlsx")));

			SetPref("NewDayFileFTP", true);
			Resume();
			Run("item listViewWorkers 1", "tap buttonIN");
			// The day file holds both of today's registrations.
			Assert.Equal("Ann,Bob", Employees(Sent(dir, DateTime.Now.ToString("dd.MM.yyyy"), ".xlsx")));

			SetPref("NewDayFileFTP", false);
			SetPref("FTPXMLFormat", true);
			Resume();
			Run("item listViewWorkers 0", "tap buttonOUT");
			Assert.Contains("<Employee>Bob</Employee>", File.ReadAllText(Sent(dir, month, ".xml")));
		}

		[Fact]
		public void RegistrationsCloseTogetherUploadOneAtATimeSoTheFileHoldsThemAll()
		{
			StartMain("Ann,1", "Bob,2", "Cid,3");
			string[] three = { "item listViewWorkers 0", "tap buttonIN", "item listViewWorkers 1", "tap buttonIN", "item listViewWorkers 2", "tap buttonIN" };
			Connect("1", "127.0.0.1/reports", "ftptest");
			Run(three);
			Assert.Equal("Ann,Bob,Cid", Employees(Sent(Path.Combine(FtpDir, "reports"), DateTime.Now.ToString("MM.yyyy"), ".xlsx")));
			// The rows are cleared so the network-folder report holds only the new three.
			Sql("DELETE FROM TimeSheet");
			Connect("2", "127.0.0.1/share", "smbtest");
			Run(three);
			Assert.Equal("Ann,Bob,Cid", Employees(Sent(Share, DateTime.Now.ToString("MM.yyyy"), ".xlsx")));
		}

		[Fact]
		public void UpdateEmployeesLoadsUsersXlsFromTheFtpServerAndAWrongPasswordChangesNothing()
		{
			StartMain("Old,9");
			Assert.DoesNotContain("menu: updateUsers", Run("tap imageButtonMenu", "screen", "back"));
			UsersXls(FtpDir);
			Connect("1", "ftp://127.0.0.1", "ftptest");
			SetPref("FTPpassword", "wrong");
			Resume();
			UpdateEmployees();
			Assert.Contains("Error loading employees from FTP", App.LogText);
			// The failed load keeps Old, who has no photo.
			Assert.Equal("Old:", Users);

			SetPref("FTPpassword", "secret1");
			Resume();
			string screen = UpdateEmployees();
			// Screen rows read "index: code | name".
			Assert.Contains("0: 1 | Ann", screen);
			Assert.Contains("1: 2 | Bob", screen);
			Assert.Equal("Ann:" + jpeg.Length + ",Bob:", Users);
		}

		[Fact]
		public void TheNetworkFolderGetsTheReportAndGivesTheEmployees()
		{
			StartMain("Old,9");
			Connect("2", "127.0.0.1/share", "smbtest");
			Run("item listViewWorkers 0", "tap buttonIN");
			Assert.Equal("Old", Employees(Sent(Share, DateTime.Now.ToString("MM.yyyy"), ".xlsx")));

			UsersXls(Share);
			string screen = UpdateEmployees();
			Assert.Contains("0: 1 | Ann", screen);
			Assert.Contains("1: 2 | Bob", screen);
			Assert.Equal("Ann:" + jpeg.Length + ",Bob:", Users);
			Assert.Equal("Employees loaded from network folder: 2", App.resultLoadFromNetworkFolder);
		}
	}
}
