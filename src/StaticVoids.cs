using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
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
using Xamarin.Essentials;

namespace WorkTime
{
    public static class StaticVoids
    {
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
            if (App.WebServerEnable && App._HttpListener == null)
            {
                App._ThreadStartWebServer = new Thread(HttpServer.StartServer);
                App._ThreadStartWebServer.Start();
            }
        }

        public static void SaveLog(string text)
        {
            string line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + text + "\n";
            App.LogText += line;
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
                if (App._MediaPlayer != null)
                {
                    App._MediaPlayer.Release();
                }
                App._MediaPlayer = new MediaPlayer();
                AssetFileDescriptor descriptor = App.MainActivity.Assets.OpenFd(fileName);
                App._MediaPlayer.SetDataSource(descriptor.FileDescriptor, descriptor.StartOffset, descriptor.Length);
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
                TextToSpeech.SpeakAsync(text);
            }
            catch (Exception ex)
            {
                SaveLog("Error speak text: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        // Camera resolution: issue "Camera, photos, barcodes, NFC cards, GPS, voice and kiosk mode".
        public static void GetCamRes(Context context, bool front)
        {
        }

        // Reports: issue "Excel reports".
        public static void SetDates(int position)
        {
        }

        public static MemoryStream SaveReport(DateTime from, DateTime to, bool withPhoto, string password, bool sumTime)
        {
            throw new NotImplementedException();
        }

        public static MemoryStream SaveUsersList()
        {
            throw new NotImplementedException();
        }

        // Pin code: issue "Preferences screen, settings password and pin-code licence".
        public static void ActPC(string pin)
        {
        }

        // E-mail: issue "E-mail reports".
        public static void SendEmail(MemoryStream report, string messageId, string to, string subject, string body, string fileName)
        {
        }

        // FTP: issue "FTP and network folder".
        public static void FTPLoadVoid(string fileName)
        {
        }

        // Telegram: issue "Telegram".
        public static void SendToTelegram(string name, string time, int exactTime, string whoTake, byte[] photo, bool isIn, string chatId, string gps)
        {
        }

        // WTS server: issue "WTS server".
        public static void SendToWTS()
        {
        }

        public static void WTSLoadVoid(string fileName)
        {
        }
    }
}
