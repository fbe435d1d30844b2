using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Syncfusion.XlsIO;
using Xunit;

namespace WorkTime.Tests
{
	public class TelegramTests : DeviceTest, IDisposable
	{
		/// <summary>
		/// The port must match the TelegramApi address set in Start.
		/// </summary>
		readonly BotApi bot = new BotApi(43790);

		// Telegram on for the chats 11 and 22 through the stand-in, Ann and Bob on the main screen.
		void Start(params object[] prefs)
		{
			StartMain("Ann,1", "Bob,2");
			// Extra preferences are name-value pairs. They are set after the defaults, so they
			// override them.
			object[] all = new object[] { "TelegramEnable", true, "TelegramIDs", "11, 22", "TelegramApi", "http://127.0.0.1:43790" }.Concat(prefs).ToArray();
			for (int i = 0; i < all.Length; i += 2)
				SetPref((string)all[i], all[i + 1]);
			Resume();
		}

		// What the stand-in got once it holds count messages (10 s at most).
		List<BotApi.Message> Sent(int count)
		{
			// Polls up to 100 times at 100 ms. It returns whatever has arrived even if that is
			// fewer than count, so the callers' Single or Last then fail.
			for (int i = 0; i < 100 && bot.Sent.Count < count; i++)
				Run("wait 100");
			// The list is filled from another thread, so the copy is taken under its lock.
			lock (bot.Sent)
				return bot.Sent.ToList();
		}

		string Xls(string name, params string[] users)
		{
			var table = new DataTable();
			table.Columns.Add("Name");
			table.Columns.Add("Code");
			foreach (string u in users)
				table.Rows.Add(u.Split(','));
			IApplication excel = new ExcelEngine().Excel;
			// Excel97to2003 writes the .xls format the app expects.
			excel.DefaultVersion = ExcelVersion.Excel97to2003;
			IWorkbook book = excel.Workbooks.Create(1);
			book.Worksheets[0].ImportDataTable(table, true, 1, 1);
			string file = Path.Combine(Folder, name);
			using (var s = File.Create(file))
				book.SaveAs(s);
			return file;
		}

		[Fact]
		public void InWithAPhotoGoesToTheFirstChatOrWithAPersonalBotToEveryChat()
		{
			Start("GetPhoto", true, "TelegramPhotoEnable", true);
			string frame = Path.Combine(Folder, "frame.jpg");
			new Bitmap(64, 48).Save(frame, ImageFormat.Jpeg);
			Run("frame " + frame, "item listViewWorkers 0", "tap buttonIN");
			var first = Sent(1).Single();
			Assert.Equal(("sendPhoto", App.TelegramToken, "11", "photo.jpg"), (first.Method, first.Token, first.Chat, first.FileName));
			Assert.StartsWith("Ann\nIn: " + DateTime.Today.ToString("dd.MM.yyyy"), first.Text);
			// The bytes FF D8 begin every JPEG. Read little-endian they give 0xD8FF.
			Assert.Equal(0xD8FF, BitConverter.ToUInt16(first.File, 0));
			SetPref("TelegramPersBot", "123456789:own");
			Resume();
			Run("frame " + frame, "item listViewWorkers 1", "tap buttonIN");
			// The personal bot posts to every listed chat. The first message is skipped, and the
			// rest are sorted because arrival order varies.
			Assert.Equal(new[] { "11 123456789:own Bob", "22 123456789:own Bob" }, Sent(3).Skip(1).Select(m => m.Chat + " " + m.Token + " " + m.Text.Split('\n')[0]).OrderBy(x => x));
		}

		[Fact]
		public void TheCaptionNamesTheActionExactTimeTakerAndPosition()
		{
			Start();
			StaticVoids.SendToTelegram("Ann", "08:00", 1, "", new byte[] { 1 }, true, "11", "0,0");
			Sent(1);
			StaticVoids.SendToTelegram("Drill", "17:00", 0, "Bob", null, false, "11", "55.75,37.62");
			Sent(2);
			SetPref("UserIsAction", true);
			Resume();
			StaticVoids.SendToTelegram("Ann", "09:00", 0, "", null, true, "11", "0,0");
			// A position of 0,0 adds no GPS line. With UserIsAction, In is captioned Arrival.
			Assert.Equal(new[] { "sendMessage Ann\nIn: 08:00 (exact time)", "sendMessage Drill\nOut: 17:00\nReturned by: Bob\nGPS: 55.75,37.62", "sendMessage Ann\nArrival: 09:00" },
				Sent(3).Select(m => m.Method + " " + m.Text));
		}

		[Fact]
		public void TodayFromAListedChatGetsTodaysReportOnceEvenAfterARestartAndAnUnlistedChatNothing()
		{
			Start("TelegramSendReport", true);
			Run("item listViewWorkers 0", "tap buttonIN");
			string today = DateTime.Today.ToString("dd.MM.yyyy");
			// Chat 33 is not listed and gets nothing. The second message is chat 22's report,
			// after the In message.
			bot.Text(33, today);
			bot.Text(22, today);
			var report = Sent(2).Last();
			Assert.Equal(("sendDocument", "22", "WTR_" + today + "-" + today + ".xlsx"), (report.Method, report.Chat, report.FileName));
			IWorksheet sheet = new ExcelEngine().Excel.Workbooks.Open(new MemoryStream(report.File)).Worksheets[0];
			Assert.Equal("Ann", sheet.ExportDataTable(sheet.Range, ExcelExportDataTableOptions.ColumnNames).Rows.Cast<DataRow>().Single()["Employee"]);
			Host.Device.Stop();
			Host.Device.Start(Folder);
			// After the restart the same message must not be answered again, so the count stays at
			// 2.
			Run("wait 5000");
			Assert.Equal(2, bot.Sent.Count);
		}

		[Fact]
		public void AUsersXlsDocumentPutsItsEmployeesOnTheMainScreenWithinTheLimit()
		{
			Start("TelegramGetUsers", true);
			bot.Document(11, Xls("users.xls", Enumerable.Range(0, 11).Select(i => "E" + i + "," + i).ToArray()));
			Assert.Equal("11 " + App.MainActivity.GetString(Resource.String.Notcorrect_key), Sent(1).Select(m => m.Chat + " " + m.Text).Single());
			bot.Document(11, Xls("Users.xls", "Carl,7", "Dora,8"));
			Assert.Equal(App.MainActivity.GetString(Resource.String.Notification_SaveSettings) + ": 2", Sent(2).Last().Text);
			Run("wait 1100");
			string screen = Run("screen");
			Assert.Contains("Carl", screen);
			Assert.Contains("Dora", screen);
			Assert.DoesNotContain("Ann", screen);
		}

		void IDisposable.Dispose()
		{
			// The timer is disposed before the bot stops, so no poll reaches a closed port.
			App.TelegramTimer?.Dispose();
			bot.Stop();
			Dispose();
		}
	}
}
