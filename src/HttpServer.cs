using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Java.Text;
using Java.Util;
using Mono.Data.Sqlite;
using static WorkTime.StaticVoids;

namespace WorkTime
{
    /// <summary>
    /// Serves the timesheet report over HTTP. It also builds the report table that SaveReport uses.
    /// </summary>
    public static class HttpServer
    {
        /// <summary>
        /// MakeReport reads this to decide whether to add the photo columns. It is shared static
        /// state, so every caller sets it just before calling MakeReport.
        /// </summary>
        public static bool WithPhoto;

        /// <summary>
        /// Builds one row per TimeSheet row with DateRow between from 00:00:00 and to 23:59:59,
        /// oldest first. While WorkEnd is null, Departure stays empty and Hours stays DBNull.
        /// </summary>
        public static DataTable MakeReport(DateTime from, DateTime to)
        {
            DataTable table = new DataTable("Report");
            foreach (string column in new[] { "Employee", "Code", "Date", "Arrival", "Departure" })
            {
                table.Columns.Add(column);
            }
            // Hours is the only numeric column, so it stays a number in the export.
            table.Columns.Add("Hours", typeof(double));
            foreach (string column in new[] { "ExactTimeIn", "ExactTimeOut", "GPSIn", "GPSOut", "Taken", "Returned", "Device" })
            {
                table.Columns.Add(column);
            }
            if (WithPhoto)
            {
                table.Columns.Add("PhotoIn", typeof(byte[]));
                table.Columns.Add("PhotoOut", typeof(byte[]));
            }
            SimpleDateFormat date = new SimpleDateFormat("dd.MM.yyyy");
            SimpleDateFormat time = new SimpleDateFormat("HH:mm");
            date.TimeZone = App.LocalTimeZone;
            time.TimeZone = App.LocalTimeZone;
            using (var con = new SqliteConnection(App.connectionString))
            {
                con.Open();
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    // The bounds are text in yyyy-MM-dd HH:mm:ss form. The range only holds while
                    // DateRow sorts the same way as that text.
                    cmd.CommandText = "SELECT * FROM TimeSheet WHERE [DateRow] >= @Start AND [DateRow] <= @End ORDER BY [DateRow] ASC";
                    cmd.Parameters.Add("@Start", DbType.String).Value = String.Format("{0:yyyy-MM-dd} 00:00:00", from);
                    cmd.Parameters.Add("@End", DbType.String).Value = String.Format("{0:yyyy-MM-dd} 23:59:59", to);
                    using (SqliteDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // WorkStart must be a non-null integer of seconds, or the cast throws.
                            // WTSSendRows subtracts the same 78319, so the two places must change
                            // together. Java Date takes milliseconds, hence the * 1000.
                            long start = (long)dr["WorkStart"] - 78319;
                            DataRow row = table.NewRow();
                            row["Employee"] = dr["UserName"];
                            row["Code"] = dr["Value1"];
                            row["Date"] = date.Format(new Date(start * 1000));
                            row["Arrival"] = time.Format(new Date(start * 1000));
                            if (dr["WorkEnd"] != DBNull.Value)
                            {
                                long end = (long)dr["WorkEnd"] - 78319;
                                row["Departure"] = time.Format(new Date(end * 1000));
                                // Worked example: end - start = 30600 s gives 30600 / 3600 = 8.5
                                // hours.
                                row["Hours"] = Math.Round((end - start) / 3600.0, 2);
                            }
                            row["ExactTimeIn"] = dr["ExactTimeStart"];
                            row["ExactTimeOut"] = dr["ExactTimeEnd"];
                            row["GPSIn"] = dr["Value2"];
                            row["GPSOut"] = dr["Value3"];
                            row["Taken"] = dr["Value4"];
                            row["Returned"] = dr["Value5"];
                            row["Device"] = dr["Host"];
                            if (WithPhoto)
                            {
                                row["PhotoIn"] = dr["PhotoStart"];
                                row["PhotoOut"] = dr["PhotoEnd"];
                            }
                            table.Rows.Add(row);
                        }
                    }
                }
            }
            return table;
        }

        public static string DataTableToXML(DataTable table)
        {
            using (StringWriter writer = new StringWriter())
            {
                // WriteXml needs a named table, and MakeReport names it Report.
                table.WriteXml(writer);
                return writer.ToString();
            }
        }

        public static void StartServer()
        {
            try
            {
                // The listener is stored before Start. If Start fails, it is still non-null, so
                // InitParams does not start another server thread.
                App._HttpListener = new HttpListener();
                // The "*" host accepts requests for any host name on this port.
                App._HttpListener.Prefixes.Add("http://*:43731/");
                App._HttpListener.Start();
            }
            catch (Exception ex)
            {
                SaveLog("Error start web server: " + ex.Message.Trim().Replace("\r\n", " "));
                return;
            }
            // the preferences switch stops and starts the listener; this thread waits for it meanwhile
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    if (!App._HttpListener.IsListening)
                    {
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }
                    // GetContext blocks. If the listener stops meanwhile, it throws, and the loop
                    // goes back to the IsListening check.
                    context = App._HttpListener.GetContext();
                }
                catch (Exception)
                {
                    continue;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    SaveLog("Error web server: " + ex.Message.Trim().Replace("\r\n", " "));
                    try
                    {
                        context.Response.StatusCode = 500;
                    }
                    catch (InvalidOperationException)
                    {
                        // the answer had begun: its headers are sent
                    }
                }
                // Close sends whatever Answer set, including a bare 403 or 500.
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            // An empty WebPassword refuses every request. A missing password parameter compares as
            // "".
            if (string.IsNullOrEmpty(App.WebPassword) || (query["password"] ?? "") != App.WebPassword)
            {
                SaveLog("Web server: wrong password from " + context.Request.RemoteEndPoint);
                context.Response.StatusCode = 403;
                return;
            }
            // Both dates must be dd.MM.yyyy. A missing or malformed value throws, and StartServer
            // answers 500.
            DateTime from = DateTime.ParseExact(query["from"], "dd.MM.yyyy", CultureInfo.InvariantCulture);
            DateTime to = DateTime.ParseExact(query["to"], "dd.MM.yyyy", CultureInfo.InvariantCulture);
            byte[] body;
            if (query["format"] == "xml")
            {
                // The XML answer always includes photos.
                WithPhoto = true;
                body = Encoding.UTF8.GetBytes(DataTableToXML(MakeReport(from, to)));
                context.Response.ContentType = "text/xml; charset=utf-8";
            }
            else
            {
                // The xlsx is protected and has no photos. A period with no rows gets a 404 with a
                // message text.
                MemoryStream report = SaveReport(from, to, true, "wasde3dr87flk", false);
                if (report == null)
                {
                    context.Response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes(App.MainActivity.GetString(Resource.String.Messages_11));
                }
                else
                {
                    body = report.ToArray();
                    context.Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    // The name uses the raw query values: WTR_<DeviceName>_<from>-<to>.xlsx.
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=WTR_" + App.DeviceName + "_" + query["from"] + "-" + query["to"] + ".xlsx");
                }
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
