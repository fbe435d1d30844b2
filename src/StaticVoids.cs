using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.Media;
using Android.Support.V7.Preferences;
using Android.Widget;
using Mono.Data.Sqlite;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Syncfusion.XlsIO;
using Xamarin.Essentials;

namespace WorkTime
{
    /// <summary>
    /// Shared helpers for settings, logging, reports, the employee import, and the email, FTP,
    /// Telegram and WTS transports.
    /// </summary>
    public static class StaticVoids
    {
        /// <summary>
        /// Reloads every preference into App. The web server thread starts at most once. With
        /// initTimer, the Telegram and WTS timers are disposed and recreated, so repeated calls do
        /// not stack timers.
        /// </summary>
        public static void InitParams(bool initTimer)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(App.MainActivity);
            App.EmailEnable = prefs.GetBoolean("EmailEnable", false);
            App.SourceEmail = prefs.GetString("SourceEmail", "");
            App.SourceEmailPass = prefs.GetString("SourceEmailPass", "");
            App.SmtpServer = prefs.GetString("SmtpServer", "");
            App.SmtpPort = prefs.GetString("SmtpPort", "465");
            App.ImapServer = prefs.GetString("ImapServer", "");
            App.ImapPort = prefs.GetString("ImapPort", "993");
            App.SslEnable = prefs.GetBoolean("SslEnable", true);
            App.AllowEmails = prefs.GetString("AllowEmails", "");
            // Splits on comma, semicolon and space and drops empty entries. For example, "A, b;;C"
            // gives ["a", "b", "c"].
            App.RemoteEmails = App.AllowEmails.ToLower().Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            App.FTPEnable = prefs.GetBoolean("FTPEnable", false);
            App.FTPOrFolder = prefs.GetString("FTPOrFolder", "1");
            App.FTPaddress = prefs.GetString("FTPaddress", "");
            App.NetworkFolder = prefs.GetString("NetworkFolder", "");
            App.FTPuser = prefs.GetString("FTPuser", "");
            App.FTPpassword = prefs.GetString("FTPpassword", "");
            App.NewDayFileFTP = prefs.GetBoolean("NewDayFileFTP", false);
            App.FTPXMLFormat = prefs.GetBoolean("FTPXMLFormat", false);
            App.FTPUserLoad = prefs.GetBoolean("FTPUserLoad", false);
            App.FTPUserLoadManual = prefs.GetBoolean("FTPUserLoadManual", false);
            App.WTSEnable = prefs.GetBoolean("WTSEnable", false);
            App.WTSAddress = prefs.GetString("WTSAddress", "");
            App.WTSUserLoad = prefs.GetBoolean("WTSUserLoad", false);
            App.WTSUserLoadManual = prefs.GetBoolean("WTSUserLoadManual", false);
            App.TelegramEnable = prefs.GetBoolean("TelegramEnable", false);
            App.TelegramIDs = prefs.GetString("TelegramIDs", "");
            App.TelegramPersBot = prefs.GetString("TelegramPersBot", "");
            App.TelegramPhotoEnable = prefs.GetBoolean("TelegramPhotoEnable", false);
            App.TelegramSendReport = prefs.GetBoolean("TelegramSendReport", false);
            App.TelegramGetUsers = prefs.GetBoolean("TelegramGetUsers", false);
            App.TelegramApi = prefs.GetString("TelegramApi", "https://api.telegram.org");
            App.TelegramMessageNumber = prefs.GetString("TelegramMessageNumber", "0");
            App.WebServerEnable = prefs.GetBoolean("WebServerEnable", false);
            App.WebPassword = prefs.GetString("WebPassword", "");
            App.CameraEnable = prefs.GetBoolean("CameraEnable", false);
            App.GetPhoto = prefs.GetBoolean("GetPhoto", false);
            App.UseBackCamera = prefs.GetBoolean("UseBackCamera", false);
            App.CameraSwitching = prefs.GetBoolean("CameraSwitching", false);
            App.DenyRegisterWithoutPhoto = prefs.GetBoolean("DenyRegisterWithoutPhoto", false);
            App.DontShowPhoto = prefs.GetBoolean("DontShowPhoto", false);
            App.DontShowCamera = prefs.GetBoolean("DontShowCamera", false);
            App.CustomersPhoto = prefs.GetBoolean("CustomersPhoto", false);
            App.PhotoSize = prefs.GetString("PhotoSize", "2");
            App.DegreeOfRotationFront = prefs.GetString("DegreeOfRotationFront", "0");
            App.DegreeOfRotationBack = prefs.GetString("DegreeOfRotationBack", "0");
            App.ManualEnable = prefs.GetBoolean("ManualEnable", true);
            App.ScannerEnable = prefs.GetBoolean("ScannerEnable", false);
            App.NFCEnable = prefs.GetBoolean("NFCEnable", false);
            App.GPSEnable = prefs.GetBoolean("GPSEnable", false);
            App.DenyRegisterWithoutGPS = prefs.GetBoolean("DenyRegisterWithoutGPS", false);
            App.GetExactTime = prefs.GetBoolean("GetExactTime", false);
            App.RoundTime = prefs.GetBoolean("RoundTime", false);
            App.WorkPeriod = prefs.GetString("WorkPeriod", "2");
            App.UserIsAction = prefs.GetBoolean("UserIsAction", false);
            App.ObjectIsAction = prefs.GetBoolean("ObjectIsAction", false);
            App.SoundEnable = prefs.GetBoolean("SoundEnable", false);
            App.INVoice = prefs.GetString("INVoice", "");
            App.OUTVoice = prefs.GetString("OUTVoice", "");
            App.ManualSendAccept = prefs.GetBoolean("ManualSendAccept", false);
            App.KioskMode = prefs.GetBoolean("KioskMode", false);
            App.DeviceName = prefs.GetString("DeviceName", "WorkTime");
            App.KeepRowsCount = prefs.GetString("KeepRowsCount", "100000");
            App.PrefPassword = prefs.GetString("PrefPassword", "");
            App.PinCode = prefs.GetString("PinCode", "");
            App.CurrentLanguage = Java.Util.Locale.Default.Language;
            InitIp();
            // Once a listener exists, later calls leave it as it is, even if WebServerEnable
            // changed.
            if (App.WebServerEnable && App._HttpListener == null)
            {
                App._ThreadStartWebServer = new Thread(HttpServer.StartServer);
                App._ThreadStartWebServer.Start();
            }
            if (initTimer)
            {
                App.TelegramTimer?.Dispose();
                // The first tick comes after 1 s, then one every 3 s. TelegramCheck skips a tick
                // while the previous one still runs.
                App.TelegramTimer = App.TelegramEnable && (App.TelegramSendReport || App.TelegramGetUsers) ? new Timer(TelegramCheck, null, 1000, 3000) : null;
            }
            // _ThreadLoadUsers is never cleared here, so the FTP load runs only on the first call
            // that meets these conditions.
            if (initTimer && App.FTPEnable && App.FTPUserLoad && App._ThreadLoadUsers == null)
            {
                App._ThreadLoadUsers = new Thread(() =>
                {
                    FTPLoadVoid("users.xls");
                    ShowLoadedUsers();
                });
                App._ThreadLoadUsers.Start();
            }
            if (initTimer)
            {
                App.WTSTimer?.Dispose();
                // Sending to WTS starts after 60 s and repeats every 60 s. Loading users from WTS
                // runs every 300000 ms (5 min).
                App.WTSTimer = App.WTSEnable ? new Timer(x => SendToWTS(), null, 60000, 60000) : null;
                App.WTSTimerLoadUsers?.Dispose();
                App.WTSTimerLoadUsers = App.WTSEnable && App.WTSUserLoad ? new Timer(x =>
                {
                    WTSLoadVoid("users.xls");
                    ShowLoadedUsers();
                }, null, 300000, 300000) : null;
            }
        }

        // The main screen, when it shows, reads the employees that a load put into Users.
        static void ShowLoadedUsers()
        {
            App.MainActivity.RunOnUiThread(() =>
            {
                // Refreshes only while page 1 is current and the login page is not showing.
                if (App.CurrentFragmentNumber == 1 && !App.IsLoginPageShow)
                {
                    App._FragmentMain.OnResumeVoid(false, false);
                }
            });
        }

        static readonly object LogLock = new object();

        public static void SaveLog(string text)
        {
            string line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + text + "\n";
            // The lock keeps concurrent appends to LogText from losing text. Errors writing the
            // file are ignored.
            lock (LogLock)
            {
                App.LogText += line;
            }
            try
            {
                File.AppendAllText(App._dir.Path + "/log.txt", line);
            }
            catch
            {
            }
        }

        public static void ShowToast(string text)
        {
            App.MainActivity.RunOnUiThread(() =>
            {
                Toast.MakeText(App.MainActivity, text, ToastLength.Long).Show();
            });
        }

        public static void InitIp()
        {
            try
            {
                App.CurrentHost = Dns.GetHostName();
                // The first up, non-loopback IPv4 address becomes CurrentIP, or "" when there is
                // none. On an error, the previous values stay.
                App.IpAddresses = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                App.CurrentIP = App.IpAddresses.Length > 0 ? App.IpAddresses[0].ToString() : "";
            }
            catch (Exception ex)
            {
                SaveLog("Error get IP: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        public static async Task<bool> HavePermission(Permission permission)
        {
            return await CrossPermissions.Current.CheckPermissionStatusAsync(permission) == PermissionStatus.Granted;
        }

        /// <summary>
        /// Replaces all of Users in one transaction. An error before Commit leaves the old rows in
        /// place. A photo is matched by name and code, ignoring case and outer spaces; with no
        /// match, the photo is NULL.
        /// </summary>
        public static void SaveUsers()
        {
            using (var con = new SqliteConnection(App.connectionString))
            {
                con.Open();
                using (SqliteTransaction transaction = con.BeginTransaction())
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM Users";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO Users (UserName, Value1, Value2, Photo) VALUES (@UserName, @Value1, @Value2, @Photo)";
                    foreach (string[] user in App.tableItemsUsers)
                    {
                        TableItemUsersLoad load = App.tableItemUsersLoad.FirstOrDefault(x => x.User.Trim().ToLower() == user[0].Trim().ToLower() && x.Code.Trim().ToLower() == user[1].Trim().ToLower());
                        // The command is reused for every row, so the previous row's parameters
                        // must go first.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@UserName", DbType.String).Value = user[0];
                        cmd.Parameters.Add("@Value1", DbType.String).Value = user[1];
                        cmd.Parameters.Add("@Value2", DbType.String).Value = user[2];
                        cmd.Parameters.Add("@Photo", DbType.Binary).Value = (object)load?.byteArrayPhoto ?? DBNull.Value;
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            // the main screen reads them back from Users with today's times
            App.tableItemsUsers.Clear();
        }

        /// <summary>
        /// With all, the limit is 0 and every row is deleted. Otherwise the newest KeepRowsCount
        /// rows by _id stay. An unparseable count deletes nothing, and in SQLite a negative LIMIT
        /// keeps every row.
        /// </summary>
        public static void ClearHistory(bool all)
        {
            try
            {
                long keep = 0;
                if (!all && !long.TryParse(App.KeepRowsCount, out keep))
                {
                    return;
                }
                using (var con = new SqliteConnection(App.connectionString))
                {
                    con.Open();
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM TimeSheet WHERE _id NOT IN (SELECT _id FROM TimeSheet ORDER BY _id DESC LIMIT @Keep)";
                        cmd.Parameters.Add("@Keep", DbType.Int64).Value = keep;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                SaveLog("Error clear history: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        public static void PlaySoundAsync(string fileName)
        {
            try
            {
                // Releasing the previous player stops it, so only one sound plays at a time.
                if (App._MediaPlayer != null)
                {
                    App._MediaPlayer.Release();
                }
                App._MediaPlayer = new MediaPlayer();
                AssetFileDescriptor descriptor = App.MainActivity.Assets.OpenFd(fileName);
                App._MediaPlayer.SetDataSource(descriptor.FileDescriptor, descriptor.StartOffset, descriptor.Length);
                descriptor.Close();
                App._MediaPlayer.Prepare();
                App._MediaPlayer.Start();
            }
            catch (Exception ex)
            {
                SaveLog("Error play sound " + fileName + ": " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        public static void SpeakTextNow(string text)
        {
            try
            {
                // SpeakAsync is not awaited, so only errors thrown before it returns reach the
                // catch.
                TextToSpeech.SpeakAsync(text);
            }
            catch (Exception ex)
            {
                SaveLog("Error speak text: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        // The largest preview size up to 1280x720 of the front or back camera.
        public static void GetCamRes(Context context, bool front)
        {
            try
            {
                Android.Hardware.Camera.CameraInfo info = new Android.Hardware.Camera.CameraInfo();
                for (int i = 0; i < Android.Hardware.Camera.NumberOfCameras; i++)
                {
                    Android.Hardware.Camera.GetCameraInfo(i, info);
                    // The first camera facing the requested way decides the result. The method
                    // returns after it even when no size fits, which leaves the old values in
                    // place.
                    if (info.Facing != (front ? Android.Hardware.CameraFacing.Front : Android.Hardware.CameraFacing.Back))
                    {
                        continue;
                    }
                    Android.Hardware.Camera camera = Android.Hardware.Camera.Open(i);
                    Android.Hardware.Camera.Size best = null;
                    foreach (Android.Hardware.Camera.Size size in camera.GetParameters().SupportedPreviewSizes)
                    {
                        // Sizes are compared by area, for example 1280x720 (921600) beats 960x720
                        // (691200).
                        if (size.Width <= 1280 && size.Height <= 720 && (best == null || size.Width * size.Height > best.Width * best.Height))
                        {
                            best = size;
                        }
                    }
                    // Released before returning so the camera can be opened elsewhere.
                    camera.Release();
                    if (best != null)
                    {
                        App.CamWidth = best.Width;
                        App.CamHeight = best.Height;
                        // For example, 1280x720 gives 720 / 1280 = 0.5625.
                        App.CamScale = (double)best.Height / best.Width;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                SaveLog("Error get camera resolution: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        /// <summary>
        /// Positions: 1 is yesterday, 2 this week Monday to Sunday, 3 last week, 4 this month, 5
        /// last month, and any other value today.
        /// </summary>
        public static void SetDates(int position)
        {
            DateTime today = DateTime.Today;
            // DayOfWeek counts Sunday as 0, so (d + 6) % 7 is the number of days since Monday:
            // Sunday gives 6 and Monday gives 0.
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            DateTime month = today.AddDays(1 - today.Day);
            switch (position)
            {
                case 1:
                    App._FD = App._TD = today.AddDays(-1);
                    break;
                case 2:
                    App._FD = monday;
                    App._TD = monday.AddDays(6);
                    break;
                case 3:
                    App._FD = monday.AddDays(-7);
                    App._TD = monday.AddDays(-1);
                    break;
                case 4:
                    App._FD = month;
                    // The last day of the month is the first of next month minus one day, whether
                    // that is the 28th or the 31st.
                    App._TD = month.AddMonths(1).AddDays(-1);
                    break;
                case 5:
                    App._FD = month.AddMonths(-1);
                    App._TD = month.AddDays(-1);
                    break;
                default:
                    App._FD = App._TD = today;
                    break;
            }
        }

        /// <summary>
        /// Returns null when the period has no rows. Otherwise the stream is rewound to 0 and
        /// belongs to the caller.
        /// </summary>
        public static MemoryStream SaveReport(DateTime from, DateTime to, bool withPhoto, string password, bool sumTime)
        {
            HttpServer.WithPhoto = withPhoto;
            DataTable table = HttpServer.MakeReport(from, to);
            if (table.Rows.Count == 0)
            {
                return null;
            }
            using (ExcelEngine excelEngine = new ExcelEngine())
            {
                IApplication application = excelEngine.Excel;
                application.DefaultVersion = ExcelVersion.Xlsx;
                IWorkbook workbook = application.Workbooks.Create(1);
                IWorksheet sheet = workbook.Worksheets[0];
                // The header goes in sheet row 1 and data starts at row 2. DataTable indexes start
                // at 0 and sheet indexes at 1, hence row + 2 and column + 1 below.
                sheet.ImportDataTable(table, true, 1, 1);
                for (int column = 1; column <= table.Columns.Count; column++)
                {
                    sheet.Range[1, column].CellStyle.Font.Bold = true;
                }
                // Autofit runs first so that the fixed width set for photo columns below is the
                // one that stays.
                sheet.UsedRange.AutofitColumns();
                for (int row = 0; row < table.Rows.Count; row++)
                {
                    for (int column = 0; column < table.Columns.Count; column++)
                    {
                        if (table.Rows[row][column] is byte[] photo)
                        {
                            sheet.SetColumnWidth(column + 1, 12);
                            sheet.SetRowHeightInPixels(row + 2, 100);
                            IPictureShape picture = sheet.Pictures.AddPicture(row + 2, column + 1, new MemoryStream(photo));
                            picture.Width = 75;
                            picture.Height = 100;
                        }
                    }
                }
                sheet.Protect(password);
                MemoryStream stream = new MemoryStream();
                workbook.SaveAs(stream);
                stream.Position = 0;
                return stream;
            }
        }

        /// <summary>
        /// Writes the xls layout that LoadUsers reads back: name in A, code in B, photo in C. A
        /// user with a non-empty user[2] gets the object mark in front of the name, and LoadUsers
        /// strips it again. Here the photo match is exact, unlike in SaveUsers.
        /// </summary>
        public static MemoryStream SaveUsersList()
        {
            if (App.tableItemsUsers.Count == 0)
            {
                return null;
            }
            using (ExcelEngine excelEngine = new ExcelEngine())
            {
                IApplication application = excelEngine.Excel;
                application.DefaultVersion = ExcelVersion.Excel97to2003;
                IWorkbook workbook = application.Workbooks.Create(1);
                IWorksheet sheet = workbook.Worksheets[0];
                sheet.Range[1, 1].Text = "Name";
                sheet.Range[1, 2].Text = "Code";
                sheet.Range[1, 3].Text = "Photo";
                sheet.SetColumnWidth(3, 12);
                string mark = App.MainActivity.GetString(Resource.String.professionАп2);
                for (int i = 0; i < App.tableItemsUsers.Count; i++)
                {
                    string[] user = App.tableItemsUsers[i];
                    sheet.Range[i + 2, 1].Text = (user[2] != "" ? mark : "") + user[0];
                    sheet.Range[i + 2, 2].Text = user[1];
                    byte[] photo = App.tableItemUsersLoad.FirstOrDefault(x => x.User == user[0] && x.Code == user[1])?.byteArrayPhoto;
                    if (photo != null)
                    {
                        sheet.SetRowHeightInPixels(i + 2, 100);
                        IPictureShape picture = sheet.Pictures.AddPicture(i + 2, 3, new MemoryStream(photo));
                        picture.Width = 75;
                        picture.Height = 100;
                    }
                }
                MemoryStream stream = new MemoryStream();
                workbook.SaveAs(stream);
                stream.Position = 0;
                return stream;
            }
        }

        // Pin code: the activation server's body "1", "2" or "3" accepts it (25, 50, unlimited employees); anything else refuses it.
        public static void ActPC(string pin)
        {
            try
            {
                string answer;
                using (TimedWebClient client = new TimedWebClient())
                {
                    // Both values are escaped. A null DeviceID is sent as "".
                    answer = client.DownloadString(App.ActAdr + Uri.EscapeDataString(pin) + "&did=" + Uri.EscapeDataString(App.DeviceID ?? "")).Trim();
                }
                if (answer != "1" && answer != "2" && answer != "3")
                {
                    SaveLog("Pin code refused: " + answer);
                    return;
                }
                // Only "1", "2" or "3" reach this parse.
                App.UCount = int.Parse(answer);
                App.PinCode = pin;
                PreferenceManager.GetDefaultSharedPreferences(App.MainActivity).Edit().PutString("PinCode", pin).Apply();
            }
            catch (Exception ex)
            {
                SaveLog("Error activation: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        /// <summary>
        /// Failures are only logged, so the caller is not told whether the mail went out.
        /// </summary>
        public static void SendEmail(MemoryStream report, string messageId, string to, string subject, string body, string fileName)
        {
            try
            {
                var message = new MimeKit.MimeMessage();
                message.From.Add(MimeKit.MailboxAddress.Parse(App.SourceEmail));
                message.To.Add(MimeKit.MailboxAddress.Parse(to));
                message.Subject = subject;
                message.InReplyTo = messageId;
                var builder = new MimeKit.BodyBuilder { TextBody = body };
                if (report != null)
                {
                    builder.Attachments.Add(fileName, report);
                }
                message.Body = builder.ToMessageBody();
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    client.Timeout = 30000;
                    // SslEnable uses TLS from the start of the connection; otherwise STARTTLS is
                    // used when the server offers it. A SmtpPort that is not a number throws and
                    // is logged.
                    client.Connect(App.SmtpServer, int.Parse(App.SmtpPort), App.SslEnable ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable);
                    client.Authenticate(App.SourceEmail, App.SourceEmailPass);
                    client.Send(message);
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                SaveLog("Error sending email (to:" + to + " " + App.SmtpServer + ":" + App.SmtpPort + "): " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        // users.xls as the employees page reads it: names in column A, codes in B, photos anchored in C, the
        // object mark in the name. The employees of the file replace those in Users, within the licence's count.
        public static int LoadUsers(Stream stream)
        {
            using ExcelEngine excelEngine = new ExcelEngine();
            // Only the first sheet is read. Its first row holds the column names, so table row r
            // is sheet row r + 2.
            IWorksheet sheet = excelEngine.Excel.Workbooks.Open(stream).Worksheets[0];
            DataTable table = sheet.ExportDataTable(sheet.Range, ExcelExportDataTableOptions.ColumnNames);
            string[] marks = new[] { Resource.String.professionАп1, Resource.String.professionАп2, Resource.String.professionmr1, Resource.String.professionmr2 }
                .Select(id => App.MainActivity.GetString(id)).ToArray();
            var users = new System.Collections.Generic.List<string[]>();
            var photos = new System.Collections.Generic.List<TableItemUsersLoad>();
            for (int row = 0; row < table.Rows.Count; row++)
            {
                string name = table.Rows[row][0].ToString();
                string code = table.Columns.Count > 1 ? table.Rows[row][1].ToString().Trim() : "";
                // A name containing any mark stores marks[0]. Every mark is then removed from the
                // name, ignoring case.
                string mark = marks.Any(m => name.ToLower().Contains(m.ToLower())) ? marks[0] : "";
                foreach (string m in marks)
                {
                    name = Regex.Replace(name, Regex.Escape(m), "", RegexOptions.IgnoreCase);
                }
                name = name.Trim();
                // Empty names are skipped. A repeated name, or a repeated non-empty code, keeps
                // only the first row.
                if (name != "" && !users.Any(u => u[0] == name || code != "" && u[1] == code))
                {
                    users.Add(new string[] { name, code, mark, "", "" });
                    photos.Add(new TableItemUsersLoad { User = name, Code = code, Row = row, Column = 3 });
                }
            }
            foreach (IPictureShape picture in sheet.Pictures)
            {
                // A picture belongs to a user when its top row is that user's sheet row and it
                // starts in column 3.
                TableItemUsersLoad item = photos.FirstOrDefault(x => x.Row == picture.TopRow - 2 && x.Column == picture.LeftColumn);
                if (item != null)
                {
                    item.byteArrayPhoto = picture.Picture.ImageData;
                }
            }
            // The employee cap depends on UCount: 0 gives 10, 1 gives 25, 2 gives 50, 3 gives
            // 100000, and anything else 10. Going over the cap throws before Users is touched.
            if (users.Count > (App.UCount == 0 ? 10 : (App.UCount == 1 ? 25 : (App.UCount == 2 ? 50 : (App.UCount == 3 ? 100000 : 10)))))
            {
                throw new InvalidOperationException(App.MainActivity.GetString(Resource.String.Notcorrect_key));
            }
            App.tableItemsUsers.Clear();
            App.tableItemsUsers.AddRange(users);
            App.tableItemUsersLoad.Clear();
            App.tableItemUsersLoad.AddRange(photos);
            SaveUsers();
            return users.Count;
        }

        // Loads fileName (users.xls) from FTPaddress or NetworkFolder into Users.
        public static void FTPLoadVoid(string fileName)
        {
            // FTPOrFolder "2" selects the network folder; any other value selects FTP.
            bool folder = App.FTPOrFolder == "2";
            string from = folder ? "network folder" : "FTP", result;
            try
            {
                MemoryStream stream = new MemoryStream();
                if (folder)
                {
                    // The .Result calls block, and their errors arrive wrapped in an
                    // AggregateException. The catch below logs the InnerException for that reason.
                    stream = EzSmb.Node.GetNode(App.NetworkFolder + "\\" + fileName, App.FTPuser, App.FTPpassword, true).Result.Read().Result ?? throw new IOException(fileName);
                }
                else
                {
                    if (!App.FTPaddress.ToLower().StartsWith("ftp://"))
                    {
                        // The prefix is kept in App.FTPaddress for later calls, but not in the
                        // preferences.
                        App.FTPaddress = "ftp://" + App.FTPaddress;
                    }
                    var ftpurl = new Uri(App.FTPaddress);
                    using (var client = new FluentFTP.FtpClient(ftpurl.Host, ftpurl.Port, App.FTPuser, App.FTPpassword))
                    {
                        client.Connect();
                        // The file is looked up in the folder that the URL's path names.
                        if (!client.Download(stream, ftpurl.AbsolutePath.TrimEnd('/') + "/" + fileName))
                        {
                            throw new IOException(fileName);
                        }
                    }
                    // Download leaves the stream at its end, so it is rewound before reading.
                    stream.Position = 0;
                }
                result = "Employees loaded from " + from + ": " + LoadUsers(stream);
            }
            catch (Exception ex)
            {
                result = "Error loading employees from " + from + ": " + (ex.InnerException ?? ex).Message.Trim().Replace("\r\n", " ");
            }
            SaveLog(result);
            if (folder)
            {
                // Only the network-folder result is kept for display.
                App.resultLoadFromNetworkFolder = result;
            }
        }

        public static void SendToTelegram(string name, string time, int exactTime, string whoTake, byte[] photo, bool isIn, string chatId, string gps)
        {
            if (!App.TelegramEnable)
            {
                return;
            }
            int action = isIn ? (App.UserIsAction ? Resource.String.Come : Resource.String.startw) : (App.UserIsAction ? Resource.String.Go : Resource.String.endw);
            string text = name + "\n" + App.MainActivity.GetString(action) + ": " + time
                + (exactTime == 1 ? " (" + App.MainActivity.GetString(Resource.String.text_timetv) + ")" : "")
                + (string.IsNullOrEmpty(whoTake) ? "" : "\n" + App.MainActivity.GetString(isIn ? Resource.String.info2 : Resource.String.Messages_45) + ": " + whoTake)
                + (string.IsNullOrEmpty(gps) || gps == "0,0" ? "" : "\nGPS: " + gps);
            bool withPhoto = photo != null && App.TelegramPhotoEnable;
            // Each call gets its own thread, and _ThreadSendToTelegram holds only the latest one.
            // Errors are logged, not thrown.
            App._ThreadSendToTelegram = new Thread(() =>
            {
                try
                {
                    TelegramPost(withPhoto ? "sendPhoto" : "sendMessage", chatId, text, "photo", "photo.jpg", withPhoto ? photo : null);
                }
                catch (Exception ex)
                {
                    SaveLog("Error send to Telegram (" + chatId + "): " + ex.Message.Trim().Replace("\r\n", " "));
                }
            });
            App._ThreadSendToTelegram.Start();
        }

        // The bot's chats: a date or a period gets its report, a users.xls/.xlsx document is loaded into Users.
        public static void TelegramCheck(object state)
        {
            if (App.TelegramSendReportIsRunning)
            {
                return;
            }
            App.TelegramSendReportIsRunning = true;
            try
            {
                RootTelegram updates;
                using (TimedWebClient client = new TimedWebClient() { Encoding = System.Text.Encoding.UTF8 })
                {
                    // Asking from the last handled update_id + 1 makes Telegram drop all earlier
                    // updates.
                    updates = Newtonsoft.Json.JsonConvert.DeserializeObject<RootTelegram>(client.DownloadString(TelegramUrl("/bot") + "getUpdates?offset=" + (long.Parse(App.TelegramMessageNumber) + 1)));
                }
                foreach (TelegramResult update in updates.result)
                {
                    // The id is saved before the update is handled, so an update that fails is not
                    // fetched again.
                    App.TelegramMessageNumber = update.update_id.ToString();
                    PreferenceManager.GetDefaultSharedPreferences(App.MainActivity).Edit().PutString("TelegramMessageNumber", App.TelegramMessageNumber).Apply();
                    TelegramMessage message = update.message;
                    string chatId = message?.chat?.id.ToString();
                    // Only chats listed in TelegramIDs, separated by commas, are answered.
                    if (message == null || !App.TelegramIDs.Split(',').Any(x => x.Trim() == chatId))
                    {
                        continue;
                    }
                    string fileName = message.document?.file_name?.ToLower();
                    if (App.TelegramSendReport && message.text != null && EmailChecker.ParseSubject(message.text))
                    {
                        // ParseSubject leaves the period in EmailChecker.startDate and endDate.
                        DateTime from = EmailChecker.startDate, to = EmailChecker.endDate;
                        MemoryStream report = SaveReport(from, to, false, "wasde3dr87flk", false);
                        string caption = App.MainActivity.GetString(Resource.String.descemailreport) + " (" + App.DeviceName + "), " + App.MainActivity.GetString(Resource.String.periodtext) + " " + $"{from:dd.MM.yyyy}-{to:dd.MM.yyyy}";
                        // A period with no rows gets a text message saying so instead of a
                        // document.
                        TelegramPost(report == null ? "sendMessage" : "sendDocument", chatId, caption + (report == null ? "\n" + App.MainActivity.GetString(Resource.String.noinformation) : ""), "document", $"WTR_{from:dd.MM.yyyy}-{to:dd.MM.yyyy}.xlsx", report?.ToArray());
                    }
                    else if (App.TelegramGetUsers && (fileName == "users.xls" || fileName == "users.xlsx"))
                    {
                        string answer;
                        try
                        {
                            using (TimedWebClient client = new TimedWebClient(60000))
                            {
                                RootTelegramFile file = Newtonsoft.Json.JsonConvert.DeserializeObject<RootTelegramFile>(client.DownloadString(TelegramUrl("/bot") + "getFile?file_id=" + Uri.EscapeDataString(message.document.file_id)));
                                // getFile returns the file's path, and the file is then downloaded
                                // from the /file/bot address.
                                answer = App.MainActivity.GetString(Resource.String.Notification_SaveSettings) + ": " + LoadUsers(new MemoryStream(client.DownloadData(TelegramUrl("/file/bot") + file.result.file_path)));
                            }
                            ShowLoadedUsers();
                        }
                        catch (Exception ex)
                        {
                            // The error text is sent back to the chat.
                            answer = ex.Message;
                            SaveLog("Error load users from Telegram: " + ex.Message.Trim().Replace("\r\n", " "));
                        }
                        TelegramPost("sendMessage", chatId, answer, null, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                SaveLog("Error Telegram: " + ex.Message.Trim().Replace("\r\n", " "));
            }
            finally
            {
                App.TelegramSendReportIsRunning = false;
            }
        }

        static string TelegramUrl(string path)
        {
            // A trailing slash on TelegramApi is dropped, so the URL is <api>/bot<token>/.
            // TelegramPersBot, when set, is used in place of TelegramToken.
            return App.TelegramApi.TrimEnd('/') + path + (string.IsNullOrEmpty(App.TelegramPersBot) ? App.TelegramToken : App.TelegramPersBot.Trim()) + "/";
        }

        // sendMessage (text), sendPhoto or sendDocument (caption and file) as multipart/form-data.
        static void TelegramPost(string method, string chatId, string text, string field, string fileName, byte[] file)
        {
            // A fresh GUID without dashes serves as the part boundary.
            string boundary = Guid.NewGuid().ToString("N");
            MemoryStream body = new MemoryStream();
            Action<string> write = s =>
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
                body.Write(bytes, 0, bytes.Length);
            };
            write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"chat_id\"\r\n\r\n" + chatId + "\r\n--" + boundary
                + "\r\nContent-Disposition: form-data; name=\"" + (file == null ? "text" : "caption") + "\"\r\n\r\n" + text + "\r\n");
            if (file != null)
            {
                // field must be the part name the method expects: photo for sendPhoto, document
                // for sendDocument.
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                body.Write(file, 0, file.Length);
                write("\r\n");
            }
            // The closing boundary carries the trailing "--".
            write("--" + boundary + "--\r\n");
            using (TimedWebClient client = new TimedWebClient(60000))
            {
                client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
                client.UploadData(TelegramUrl("/bot") + method, body.ToArray());
            }
        }

        // WTS server: the unsent rows go as JSON; an OK answer marks them sent unless they changed meanwhile.
        static readonly object WTSLock = new object();

        public static void SendToWTS()
        {
            // The lock makes the check and the set of WTSSendIsRunning one step, so at most one
            // sending thread runs. The flag is cleared after an error too.
            lock (WTSLock)
            {
                if (!App.WTSEnable || App.WTSSendIsRunning)
                {
                    return;
                }
                App.WTSSendIsRunning = true;
            }
            new Thread(() =>
            {
                try
                {
                    // Sends batches until a read finds no unsent rows or an error stops the loop.
                    while (WTSSendRows())
                    {
                    }
                }
                catch (Exception ex)
                {
                    SaveLog("Error send to WTS: " + ex.Message.Trim().Replace("\r\n", " "));
                }
                App.WTSSendIsRunning = false;
            }).Start();
        }

        static bool WTSSendRows()
        {
            var rows = new System.Collections.Generic.List<object>();
            var ends = new System.Collections.Generic.Dictionary<long, object>();
            // Uses the same offset as MakeReport, converted in the device's local zone. A null
            // WorkEnd gives a null Departure.
            Func<object, string> time = t => t is long u ? DateTimeOffset.FromUnixTimeSeconds(u - 78319).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : null;
            using (var con = new SqliteConnection(App.connectionString))
            {
                con.Open();
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM TimeSheet WHERE Sent = '0'";
                    using (SqliteDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // The WorkEnd that was sent is remembered so the mark below can tell
                            // whether the row changed.
                            ends[(long)dr["_id"]] = dr["WorkEnd"];
                            rows.Add(new { _id = dr["_id"], Device = App.DeviceName, App.DeviceID, User = dr["UserName"], Code = dr["Value1"],
                                Arrival = time(dr["WorkStart"]), Departure = time(dr["WorkEnd"]), GPSIn = dr["Value2"], GPSOut = dr["Value3"],
                                TakerIn = dr["Value4"], TakerOut = dr["Value5"], ExactTimeIn = dr["ExactTimeStart"], ExactTimeOut = dr["ExactTimeEnd"],
                                PhotoIn = dr["PhotoStart"], PhotoOut = dr["PhotoEnd"] });
                        }
                    }
                }
                if (rows.Count == 0)
                {
                    return false;
                }
                string answer;
                using (TimedWebClient client = new TimedWebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    answer = client.UploadString(App.WTSAddress, Newtonsoft.Json.JsonConvert.SerializeObject(rows));
                }
                // Any answer other than OK throws. The rows stay unsent and the loop stops.
                if (answer.Trim() != "OK")
                {
                    throw new Exception(answer);
                }
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    // IFNULL lets a null WorkEnd match a null. A row that got a departure after
                    // being read stays at '0' and goes in the next batch.
                    cmd.CommandText = "UPDATE TimeSheet SET Sent = '1' WHERE _id = @id AND Sent = '0' AND IFNULL(WorkEnd, -1) = IFNULL(@end, -1)";
                    foreach (var end in ends)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@id", end.Key);
                        cmd.Parameters.AddWithValue("@end", end.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            return true;
        }

        public static void WTSLoadVoid(string fileName)
        {
            try
            {
                using (TimedWebClient client = new TimedWebClient())
                {
                    // The file is requested at WTSAddress plus "/" plus fileName.
                    SaveLog("WTS: " + LoadUsers(new MemoryStream(client.DownloadData(App.WTSAddress.TrimEnd('/') + "/" + fileName))) + " employees loaded from " + fileName);
                }
            }
            catch (Exception ex)
            {
                SaveLog("Error load from WTS: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }
    }
}
