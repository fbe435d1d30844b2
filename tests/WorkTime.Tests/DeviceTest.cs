using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Support.V7.Preferences;
using Android.Views;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkTime.Tests
{
	// Starts WorkTime in a fresh device folder through the device stand-in, as the console does.
	public abstract class DeviceTest : IDisposable
	{
		/// <summary>
		/// Each test gets its own device folder, so one test's database and files never reach
		/// another.
		/// </summary>
		protected readonly string Folder = Path.Combine(Path.GetTempPath(), "worktime-" + Guid.NewGuid().ToString("N"));

		protected DeviceTest()
		{
			// App's static lists and fields outlive a test in one process; clearing them keeps
			// earlier employees and a selected user out of this test.
			App.tableItemsUsers.Clear();
			App.tableItemUsersLoad.Clear();
			App.WhoTake = "";
			App.UCount = 0;
		}

		// Every permission granted, so MainActivity opens at once.
		protected string Boot()
		{
			// The data folder must exist before the permissions file is written into it.
			Directory.CreateDirectory(Path.Combine(Folder, "data"));
			File.WriteAllLines(Path.Combine(Folder, "data", "permissions"), App.PERMISSIONS_STORAGE.Concat(App.PERMISSIONS_CAMERA).Concat(App.PERMISSIONS_LOCATION));
			return Host.Device.Start(Folder);
		}

		// The main screen shows after its 1 s start.
		protected string StartMain(params string[] users)
		{
			// Waiting 1100 ms covers the 1 s start with 100 ms to spare.
			string output = Boot() + Run("wait 1100");
			if (users.Length == 0)
				return output;
			foreach (string user in users)
			{
				string[] u = user.Split(',');
				// Each user is "name,code" or "name,code,value2", with Value2 empty when the third
				// part is missing. The rows go in after the start, so Resume is needed to show
				// them.
				Sql("INSERT INTO Users (UserName, Value1, Value2) VALUES (@p0, @p1, @p2)", u[0], u[1], u.Length > 2 ? u[2] : "");
			}
			return Resume();
		}

		/// <summary>
		/// The outputs of the commands are joined in the order they ran.
		/// </summary>
		protected string Run(params string[] commands) => string.Concat(commands.Select(Host.Device.Execute));

		protected T Find<T>(string id) where T : View => Host.Device.Find<T>(id);

		// Settings as the preferences screen keeps them; the main screen reads them when it resumes.
		protected void SetPref(string key, object value)
		{
			var editor = PreferenceManager.GetDefaultSharedPreferences(App.MainActivity).Edit();
			(value is bool b ? editor.PutBoolean(key, b) : editor.PutString(key, (string)value)).Commit();
		}

		/// <summary>
		/// Opening the main screen from the menu makes it resume, so it reloads settings and users.
		/// </summary>
		protected string Resume() => Run("menu nav_main", "wait 1100");

		/// <summary>
		/// Stored times are 78319 s past Unix time; EmployeesTests subtracts the same number to
		/// show one.
		/// </summary>
		protected static long Now => (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds + 78319;

		protected List<object[]> Query(string sql, params object[] args)
		{
			var rows = new List<object[]>();
			using (var con = new SqliteConnection(App.connectionString))
			{
				con.Open();
				using (SqliteCommand cmd = Command(con, sql, args))
				using (SqliteDataReader dr = cmd.ExecuteReader())
					while (dr.Read())
					{
						var row = new object[dr.FieldCount];
						dr.GetValues(row);
						rows.Add(row);
					}
			}
			return rows;
		}

		protected void Sql(string sql, params object[] args)
		{
			using (var con = new SqliteConnection(App.connectionString))
			{
				con.Open();
				using (SqliteCommand cmd = Command(con, sql, args))
					cmd.ExecuteNonQuery();
			}
		}

		static SqliteCommand Command(SqliteConnection con, string sql, object[] args)
		{
			SqliteCommand cmd = con.CreateCommand();
			cmd.CommandText = sql;
			for (int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("@p" + i, args[i]);
			return cmd;
		}

		public void Dispose()
		{
			// The app is stopped before its folder is deleted. A failed delete is ignored so that
			// disposing never fails a test.
			Host.Device.Stop();
			try
			{
				Directory.Delete(Folder, true);
			}
			catch
			{
			}
		}
	}
}
