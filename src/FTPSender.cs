using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Plugin.Geolocator;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static WorkTime.StaticVoids;
using Android.Support.V7.App;
using Plugin.Geolocator.Abstractions;
using static Android.Provider.MediaStore;
using System.Net.Http;
using FluentFTP;

namespace WorkTime
{
    public static class FTPSender
    {
        static string destinationFile;
        static readonly object FtpLock = new object();
        internal static void FtpSend()
        {
            lock (FtpLock)
            try
            {
                string user = App.FTPuser;
                string pass = App.FTPpassword;
                DateTime FirstDate;
                DateTime SecondDate;
                MemoryStream report = null;
                var fileName = "";

                FirstDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
                SecondDate = DateTime.Today;
                if(App.FTPXMLFormat)
                {
                    HttpServer.WithPhoto = true;
                    System.Data.DataTable dt = HttpServer.MakeReport(FirstDate, SecondDate);
                    string xmlReport = HttpServer.DataTableToXML(dt);

                    byte[] byteArray = Encoding.UTF8.GetBytes(xmlReport);
                    report = new MemoryStream(byteArray);
                    if (report == null)
                    {
                        return;
                    }
                    else
                    {
                        string dates = DateTime.Now.ToString("MM.yyyy");
                        if (App.NewDayFileFTP)
                            fileName = DateTime.Now.ToString("dd.MM.yyyy") + "_" + App.DeviceName + "_" + App.RNDID + ".xml";
                        else
                            fileName = dates + "_" + App.DeviceName + "_" + App.RNDID + ".xml";
                    }
                }
                else 
                {
                    report = SaveReport(FirstDate, SecondDate, false, "wasde3dr87flk", false);
                    if (report == null)
                    {
                        return;
                    }
                    else
                    {
                        string dates = DateTime.Now.ToString("MM.yyyy");
                        if (App.NewDayFileFTP)
                            fileName = DateTime.Now.ToString("dd.MM.yyyy") + "_" + App.DeviceName + "_" + App.RNDID + ".xlsx";
                        else
                            fileName = dates + "_" + App.DeviceName + "_" + App.RNDID + ".xlsx";
                    }
                }
                if (App.FTPaddress != "" && App.FTPOrFolder == "1")
                {
                    if (!App.FTPaddress.ToLower().StartsWith("ftp://"))
                    {
                        App.FTPaddress = "ftp://" + App.FTPaddress;
                    }
                    var ftpurl = new Uri(App.FTPaddress);
                    string host = ftpurl.Host;
                    var pathdir = ftpurl.AbsolutePath;
                    using (var client = new FtpClient(host, ftpurl.Port, user, pass))
                    {
                        client.Connect();
                        client.CreateDirectory(pathdir, true);
                        client.Upload(report, pathdir + $"/{fileName}", FtpRemoteExists.Overwrite, true);
                    }
                    return;
                }
                else if (App.NetworkFolder != "" && App.FTPOrFolder == "2")
                {
                    try
                    {
                        SaveFileToNetworkFolder(report, fileName).Wait();
                    }
                    catch (Exception e)
                    {

                        SaveLog("Error sending to Network folder (" + destinationFile + "): " + e.Message.Trim().Replace("\r\n", " "));
                    }
                }
            }
            catch (Exception e)
            {
                SaveLog("Error sending to FTP (" + destinationFile + "): " + e.Message.Trim().Replace("\r\n", " "));
            }
        }
        static async System.Threading.Tasks.Task SaveFileToNetworkFolder(MemoryStream _ms, string _fileName)
        {
            var node = await EzSmb.Node.GetNode(App.NetworkFolder, App.FTPuser, App.FTPpassword, false);
            await node.Write(_ms, _fileName);
        }
        public static bool DoesFtpDirectoryExist(string dirPath, string user, string pass)
        {
            var ftpurl = new Uri(dirPath);
            string host = ftpurl.Host;
            var pathdir = ftpurl.AbsolutePath;
            using (var client = new FtpClient())
            {
                client.Host = host;
                client.Credentials = new System.Net.NetworkCredential(user, pass);
                client.CreateDirectory(pathdir, true);
                client.Disconnect();
            }
            return true;
        }
    }
}
