using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using static WorkTime.StaticVoids;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Android.Content;
using Android.Provider;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Runtime;
using Android.Content.PM;
using Environment = System.Environment;
using File = Java.IO.File;
using static Android.Provider.MediaStore;
using Android.Database;
using static System.Net.Mime.MediaTypeNames;

namespace WorkTime
{
    public static class EmailChecker
    {
        public static string toEmail = "";
        public static bool newMessage = false;
        public static DateTime startDate = DateTime.MinValue;
        public static DateTime endDate = DateTime.MinValue;
        internal static void StartEmailChecker()
        {
            StartImapClient();
        }
        
        internal static void StartImapClient()
        {
            try
            {
                using (var client = new ImapClient())
                {
                    client.Timeout = 30000;
                    client.Connect(App.ImapServer, Int32.Parse(App.ImapPort), App.SslEnable ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable);
                    client.Authenticate(App.SourceEmail, App.SourceEmailPass);

                    var inbox = client.Inbox;
                    inbox.Open(FolderAccess.ReadWrite);
                    CheckEmail(inbox);
                    inbox.CountChanged += (object s1, EventArgs arg1) =>
                    {
                        newMessage = true;
                    };
                    // keep the connection alive
                    while (true)
                    {
                        System.Threading.Thread.Sleep(5000);
                        client.NoOp();
                        if (newMessage)
                        {
                            CheckEmail(inbox);
                            newMessage = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.Message.Trim().ToLower().Contains("Thread was being aborted".ToLower()))
                {
                    try
                    {
                        SaveLog("Error start IMAP client (" + App.SourceEmail + " " + App.ImapServer + ":" + App.ImapPort + " SSL:" + App.SslEnable.ToString() + "): " + ex.Message.Trim().Replace("\r\n", " "));
                    }
                    catch { }
                    System.Threading.Thread.Sleep(300000);
                    StartImapClient();
                }
            }
        }
        internal static void CheckEmail(IMailFolder inbox)
        {
            try
            {
                startDate = DateTime.MinValue;
                endDate = DateTime.MinValue;
                toEmail = "";
                string fromEmail = "";
                BinarySearchQuery query = SearchQuery.DeliveredAfter(DateTime.Now.AddDays(-1)).And(SearchQuery.DeliveredBefore(DateTime.Now.AddDays(1))).And(SearchQuery.NotSeen);
                var searchresult = inbox.Search(query);
                List<UniqueId> ResSearchList = new List<UniqueId>(searchresult);
                ResSearchList.Reverse();
                bool needsend = true;
                foreach (var uid in ResSearchList)
                {
                    var message = inbox.GetMessage(uid);
                    foreach (MailboxAddress emails in message.From.Mailboxes)
                    {
                        fromEmail = emails.Address;
                        if (App.RemoteEmails.Contains(emails.Address.ToLower()))
                        {
                            toEmail = emails.Address.ToLower();
                        }
                    }
                    bool correctsubject = ParseSubject(message.Subject ?? "");
                    inbox.AddFlags(uid, MessageFlags.Seen, true);
                    if (toEmail != "")
                    {
                        if (correctsubject & needsend)
                        {
                            var report = SaveReport(startDate, endDate, false, "wasde3dr87flk", false);
                            string reportdescription = App.MainActivity.GetString(Resource.String.descemailreport) + " (" + App.DeviceName + "), " + App.MainActivity.GetString(Resource.String.periodtext) + " " + startDate.ToString("dd.MM.yyyy") + "-" + endDate.ToString("dd.MM.yyyy");
                            string filedescription = App.MainActivity.GetString(Resource.String.descemailfile);
                            string fileName = "WTR_" + $"{startDate:dd.MM.yyyy}" + "-" + $"{endDate:dd.MM.yyyy}" + ".xlsx";
                            string messageid = message.MessageId;
                            if (report == null)
                            {
                                filedescription = App.MainActivity.GetString(Resource.String.noinformation);
                            }
                            SendEmail(report, messageid, toEmail, reportdescription, filedescription, fileName);
                            needsend = false;
                            
                        }
                        else if (needsend)
                        {
                            string reportdescription = App.MainActivity.GetString(Resource.String.descemailreport) + " (" + App.DeviceName + "), " + App.MainActivity.GetString(Resource.String.notcorrectperiod);
                            string filedescription = App.MainActivity.GetString(Resource.String.helpmessageemail) + " \r\n" + "15.01.2020-21.02.2020" + "\r\n" + "17.01.2020" + "\r\n" + App.MainActivity.GetString(Resource.String.descformaterror);
                            string fileName = "NoData.xlsx";
                            string messageid = message.MessageId;
                            SendEmail(null, messageid, toEmail, reportdescription, filedescription, fileName);
                            needsend = false;
                        }
                    }
                    else if (correctsubject & needsend)
                    {
                        string reportdescription = App.MainActivity.GetString(Resource.String.descemailreport) + " (" + App.DeviceName + "), " + App.MainActivity.GetString(Resource.String.fromnotcorrectdomen);
                        string filedescription = App.MainActivity.GetString(Resource.String.yourdomenindb) + " " + fromEmail + " " + App.MainActivity.GetString(Resource.String.shoulasked);
                        string fileName = "NoData.xlsx";
                        string messageid = message.MessageId;
                        SendEmail(null, messageid, fromEmail, reportdescription, filedescription, fileName);
                        needsend = false;
                    }
                }
            }
            catch(Exception ex)
            {
                try
                {
                    SaveLog("Error sending email (from:" + App.SourceEmail + " to:" + toEmail + " " + App.SmtpServer + ":" + App.SmtpPort + " SSL:" + App.SslEnable.ToString() + "): " + ex.Message.Trim().Replace("\r\n", " "));
                }
                catch { }
            }
        }
        internal static bool ParseSubject(string subject)
        {
            subject = subject.ToLower().Replace("re:","").Replace("fw:", "").Replace("re", "").Replace("fw", "");
            string[] splitsubject = subject.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
            if (splitsubject.Length==1)
            {
                string date1 = splitsubject[0].Replace(" ","").Replace(",", ".").Trim();
                int onlyday = 0;
                bool isNumber = int.TryParse(date1, out onlyday);
                if (isNumber)
                {
                    if (onlyday > 0 & onlyday < 32)
                    {
                        date1 = onlyday.ToString() + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString("0000");
                    }
                }
                bool date = DateTime.TryParse(date1, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out startDate);
                if (date)
                {
                    endDate = startDate;
                    return true;
                }
                else
                {
                    startDate = DateTime.MinValue;
                    endDate = DateTime.MinValue;
                }
            }
            else if (splitsubject.Length == 2)
            {
                string date1 = splitsubject[0].Replace(" ", "").Replace(",", ".").Trim();
                string date2 = splitsubject[1].Replace(" ", "").Replace(",", ".").Trim();
                int onlyday = 0;
                bool isNumber = int.TryParse(date1, out onlyday);
                if (isNumber)
                {
                    if (onlyday > 0 && onlyday < 32)
                    {
                        date1 = onlyday.ToString() + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString("0000");
                    }
                }
                onlyday = 0;
                isNumber = int.TryParse(date2, out onlyday);
                if (isNumber)
                {
                    if (onlyday > 0 && onlyday < 32)
                    {
                        date2 = onlyday.ToString() + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString("0000");
                    }
                }
                bool date = DateTime.TryParse(date1, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out startDate);
                bool date2correct = DateTime.TryParse(date2, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out endDate);
                if (date & date2correct)
                {
                    return true;
                }
                else
                {
                    startDate = DateTime.MinValue;
                    endDate = DateTime.MinValue;
                }
            }
            return false;
        }

        internal static void Inbox_CountChanged(object sender, EventArgs e)
        {
        }
        internal static bool isGoodPeriod(string subject)
        {
            return false;
        }

    }
}
