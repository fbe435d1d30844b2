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
                MemoryStream b = null;
                var nameprefix = "";

                FirstDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
                SecondDate = DateTime.Today;
                if(App.FTPXMLFormat)
                {
                    System.Data.DataTable dt = new System.Data.DataTable();
                    HttpServer.WithPhoto = true;
                    dt = HttpServer.MakeReport(FirstDate, SecondDate);
                    string XMLXREports = HttpServer.DataTableToXML(dt);

                    byte[] byteArray = Encoding.UTF8.GetBytes(XMLXREports);
                    b = new MemoryStream(byteArray);
                    if (b == null)
                    {
                        return;
                    }
                    else
                    {
                        DateTime reportdate = DateTime.Now;
                        string dates = reportdate.ToString("MM.yyyy");
                        if (App.NewDayFileFTP)
                            nameprefix = DateTime.Now.ToString("dd.MM.yyyy") + "_" + App.DeviceName + "_" + App.RNDID + ".xml";
                        else
                            nameprefix = dates + "_" + App.DeviceName + "_" + App.RNDID + ".xml";
                    }
                }
                else 
                {
                    b = SaveReport(FirstDate, SecondDate, false, "wasde3dr87flk", false);
                    if (b == null)
                    {
                        return;
                    }
                    else
                    {
                        DateTime reportdate = DateTime.Now;
                        string dates = reportdate.ToString("MM.yyyy");
                        if (App.NewDayFileFTP)
                            nameprefix = DateTime.Now.ToString("dd.MM.yyyy") + "_" + App.DeviceName + "_" + App.RNDID + ".xlsx";
                        else
                            nameprefix = dates + "_" + App.DeviceName + "_" + App.RNDID + ".xlsx";
                    }
                }
                if (App.FTPaddress != "" && App.FTPOrFolder == "1")
                {
                    if (!App.FTPaddress.ToLower().StartsWith("ftp://"))
                    {
                        App.FTPaddress = "ftp://" + App.FTPaddress;
                    }
                    var ftpurl = new Uri(App.FTPaddress);
                    string host1 = ftpurl.Host;
                    var pathdir = ftpurl.AbsolutePath;
                    using (var client = new FtpClient(host1, ftpurl.Port, user, pass))
                    {
                        client.Connect();
                        client.CreateDirectory(pathdir, true);
                        client.Upload(b, pathdir + $"/{nameprefix}", FtpRemoteExists.Overwrite, true);
                    }
                    return;
                }
                else if (App.NetworkFolder != "" && App.FTPOrFolder == "2")
                {
                    try
                    {
                        SaveFileToNetworkFolder(b, nameprefix).Wait();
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
            string host1 = ftpurl.Host;
            var pathdir = ftpurl.AbsolutePath;
            using (var client = new FtpClient())
            {
                client.Host = host1;
                client.Credentials = new System.Net.NetworkCredential(user, pass);
                client.CreateDirectory(pathdir, true);
                client.Disconnect();
            }
            return true;
        }
    }
}
