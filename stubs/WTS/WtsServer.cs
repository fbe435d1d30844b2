// Stand-in for the WTS server (the maker's, not to be had): on 127.0.0.1:<port> it keeps and prints the rows posted
// to it as a JSON array (a later post of a device's row with the same _id replaces it) and serves a folder's files on GET.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Wts
{
	public class WtsServer
	{
		public readonly int Port;
		readonly string folder;
		HttpListener listener;
		public readonly ConcurrentDictionary<string, JObject> Rows = new ConcurrentDictionary<string, JObject>();
		// While set, posts are answered 503.
		public bool Refuse;

		public WtsServer(int port, string folder)
		{
			Port = port;
			this.folder = folder;
		}

		public void Start()
		{
			listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
			listener.Start();
			HttpListener l = listener;
			new Thread(() =>
			{
				while (l.IsListening)
					try
					{
						Serve(l.GetContext());
					}
					catch
					{
					}
			}) { IsBackground = true }.Start();
		}

		public void Stop() => listener.Close();

		void Serve(HttpListenerContext c)
		{
			byte[] body = new byte[0];
			try
			{
				if (c.Request.HttpMethod == "POST")
				{
					JArray rows = JArray.Parse(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd());
					if (Refuse)
						c.Response.StatusCode = 503;
					else
						foreach (JObject row in rows)
						{
							Rows[row["DeviceID"] + "/" + row["_id"]] = row;
							Console.WriteLine("WTS: " + string.Join(" ", row.Properties().Select(p => p.Name + "=" + (p.Value.ToString().Length > 40 ? "[" + p.Value.ToString().Length + " chars]" : p.Value.ToString()))));
						}
					body = Encoding.UTF8.GetBytes(Refuse ? "Refused" : "OK");
				}
				else if (File.Exists(Path.Combine(folder, Path.GetFileName(c.Request.Url.AbsolutePath))))
					body = File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(c.Request.Url.AbsolutePath)));
				else
					c.Response.StatusCode = 404;
			}
			catch
			{
				c.Response.StatusCode = 400;
			}
			c.Response.OutputStream.Write(body, 0, body.Length);
			c.Response.Close();
		}

		static void Main(string[] args)
		{
			new WtsServer(int.Parse(args[0]), args.Length > 1 ? args[1] : ".").Start();
			Console.WriteLine("WTS stand-in on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
