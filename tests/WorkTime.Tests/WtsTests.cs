using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.Widget;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WorkTime.Tests
{
	public class WtsTests : DeviceTest, IDisposable
	{
		readonly Wts.WtsServer server;

		public WtsTests()
		{
			// Port 0 lets the system choose a free port, which is released again for the server.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			(server = new Wts.WtsServer(port, Folder)).Start();
		}

		void StartWts(params string[] users)
		{
			StartMain(users);
			SetPref("WTSEnable", true);
			SetPref("WTSAddress", "http://127.0.0.1:" + server.Port + "/");
			SetPref("WTSUserLoadManual", true);
			Resume();
		}

		/// <summary>
		/// The Sent flags are given in insertion order, for example 1,0.
		/// </summary>
		string Sent => string.Join(",", Query("SELECT Sent FROM TimeSheet ORDER BY _id").Select(r => r[0]));

		JToken Departure(string user) => server.Rows.Values.FirstOrDefault(r => (string)r["User"] == user)?["Departure"];

		/// <summary>
		/// Polls for up to ten seconds. The final check decides the result.
		/// </summary>
		static bool Until(Func<bool> ok)
		{
			for (int i = 0; i < 100 && !ok(); i++)
				Thread.Sleep(100);
			return ok();
		}

		/// <summary>
		/// A refusal counts only once the error is logged and sending has stopped.
		/// </summary>
		bool Refused() => Until(() => App.LogText.Contains("Error send to WTS") && !App.WTSSendIsRunning);

		[Fact]
		public void InThenOutReachTheServerAndWhileItIsDownRegistrationsWait()
		{
			StartWts("Ann,1", "Bob,2");
			Run("item listViewWorkers 0", "tap buttonIN");
			Assert.True(Until(() => Departure("Ann")?.Type == JTokenType.Null && Sent == "1"));
			JObject row = server.Rows.Values.Single();
			long start = (long)Query("SELECT WorkStart FROM TimeSheet").Single()[0];
			// Arrival is WorkStart minus 78319, read as local time.
			Assert.Equal(new[] { "1", App.DeviceID, "WorkTime", "1", DateTimeOffset.FromUnixTimeSeconds(start - 78319).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") },
				new[] { "_id", "DeviceID", "Device", "Code", "Arrival" }.Select(k => (string)row[k]));
			Run("tap buttonOUT");
			Assert.True(Until(() => Departure("Ann")?.Type == JTokenType.String && Sent == "1"));

			// While the server is down Bob's row stays at 0. The next send after the restart
			// carries it.
			server.Stop();
			Run("item listViewWorkers 1", "tap buttonIN");
			Assert.True(Refused());
			Assert.Equal("1,0", Sent);
			server.Start();
			Run("tap buttonOUT");
			Assert.True(Until(() => Departure("Bob")?.Type == JTokenType.String && Sent == "1,1"));
			Assert.Equal(2, server.Rows.Count);
		}

		[Fact]
		public void OnlyUnsentRowsGoAnUndoSendsTheRowAgainAndARefusedPostKeepsItUnsent()
		{
			StartWts("Ann,1");
			// A row already marked 1 must never be posted, so the server holds only Ann.
			Sql("INSERT INTO TimeSheet (UserName, WorkStart, Sent) VALUES ('Old', @p0, '1')", Now - 3600);
			// Keeps the In and Out inside one undo window.
			while (DateTime.Now.Second > 45)
				Thread.Sleep(500);
			Run("item listViewWorkers 0", "tap buttonIN", "tap buttonOUT");
			Assert.True(Until(() => Departure("Ann")?.Type == JTokenType.String && Sent == "1,1"));
			Assert.Single(server.Rows);

			server.Refuse = true;
			// The undo resets Sent to 0, so the row is posted again with a null Departure.
			Run("hold listViewHistory 1", "button yes");
			StaticVoids.SendToWTS();
			Assert.True(Refused());
			Assert.Equal("1,0", Sent);
			server.Refuse = false;
			StaticVoids.SendToWTS();
			Assert.True(Until(() => Departure("Ann")?.Type == JTokenType.Null && Sent == "1,1"));
		}

		[Fact]
		public void UpdateEmployeesLoadsUsersXlsFromTheServer()
		{
			StartWts("Ann,1", "Bob,2", "Cid,3");
			string file = Path.Combine(Folder, "outbox", "users.xls");
			Run("menu nav_employees", "tap UsersLoadbtn");
			Assert.True(Until(() => File.Exists(file)));
			// Gives the writer time to finish the file before it is copied.
			Thread.Sleep(200);
			File.Copy(file, Path.Combine(Folder, "users.xls"));
			Sql("DELETE FROM Users WHERE UserName <> 'Ann'");
			Resume();
			Assert.Equal(1, Find<ListView>("listViewWorkers").Adapter.Count);

			Run("tap imageButtonMenu", "menu updateUsers");
			Assert.True(Until(() => App.LogText.Contains("WTS: 3 employees loaded from users.xls")));
			Assert.Contains("| Cid", Run("wait 1100", "screen"));
		}

		public new void Dispose()
		{
			server.Stop();
			base.Dispose();
		}
	}
}
