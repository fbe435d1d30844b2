// Stand-in for the Telegram Bot API server (api.telegram.org): `Telegram PORT [FOLDER]` answers /bot<token>/sendMessage,
// sendPhoto, sendDocument (multipart), getUpdates (offset), getFile and /file/bot<token>/<path> on 127.0.0.1:PORT,
// prints and keeps what it was sent (files also in FOLDER); stdin `text CHAT TEXT` and `document CHAT FILE` are messages from a chat.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

public class BotApi
{
	public class Message { public string Method, Token, Chat, Text, FileName; public byte[] File; }

	public readonly List<Message> Sent = new List<Message>();
	public string Folder;
	readonly List<object> updates = new List<object>();
	readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
	readonly HttpListener listener = new HttpListener();
	static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

	public BotApi(int port)
	{
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		new Thread(() =>
		{
			try
			{
				while (true)
				{
					HttpListenerContext c = listener.GetContext();
					try
					{
						Answer(c);
					}
					catch (Exception e)
					{
						Console.WriteLine("bad request " + c.Request.Url + ": " + e.Message);
						c.Response.StatusCode = 400;
						c.Response.Close();
					}
				}
			}
			catch (Exception) when (stopped) { }
		}) { IsBackground = true }.Start();
	}

	// Mono's Close leaves IsListening true: the flag tells the listener thread that it was stopped.
	volatile bool stopped;

	public void Stop()
	{
		stopped = true;
		listener.Close();
	}

	public void Text(long chat, string text) => Add(chat, "text", text);

	public void Document(long chat, string file)
	{
		string id = "file" + files.Count;
		lock (files)
			files[id] = File.ReadAllBytes(file);
		Add(chat, "document", new { file_name = Path.GetFileName(file), file_id = id, file_unique_id = id, file_size = files[id].Length });
	}

	void Add(long chat, string kind, object value)
	{
		lock (updates)
		{
			var message = new Dictionary<string, object> { ["message_id"] = updates.Count + 1, ["chat"] = new { id = chat, type = "private" }, ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), [kind] = value };
			updates.Add(new { update_id = updates.Count + 1, message });
		}
	}

	void Answer(HttpListenerContext c)
	{
		var body = new MemoryStream();
		c.Request.InputStream.CopyTo(body);
		var f = c.Request.QueryString.AllKeys.ToDictionary(k => k, k => c.Request.QueryString[k]);
		byte[] file = null;
		string fileName = null, type = c.Request.ContentType ?? "";
		if (type.Contains("boundary="))
			foreach (string part in Latin1.GetString(body.ToArray()).Split(new[] { "--" + type.Split('=').Last() }, StringSplitOptions.None))
			{
				Match m = Regex.Match(part, "name=\"(\\w+)\"(?:; filename=\"([^\"]*)\")?.*?\r\n\r\n(.*)\r\n$", RegexOptions.Singleline);
				if (!m.Success)
					continue;
				if (m.Groups[2].Success)
				{
					fileName = m.Groups[2].Value;
					file = Latin1.GetBytes(m.Groups[3].Value);
				}
				else
					f[m.Groups[1].Value] = Encoding.UTF8.GetString(Latin1.GetBytes(m.Groups[3].Value));
			}
		string[] path = c.Request.Url.AbsolutePath.Split('/');
		object result = true;
		byte[] answer = null;
		if (path[1] == "file")
			lock (files)
				answer = files[path.Last()];
		else if (path[2] == "getUpdates")
			lock (updates)
				result = updates.Skip(Math.Max(0, int.Parse(f.TryGetValue("offset", out string o) ? o : "1") - 1)).ToList();
		else if (path[2] == "getFile")
			result = new { file_id = f["file_id"], file_path = "documents/" + f["file_id"] };
		else
		{
			var sent = new Message { Method = path[2], Token = path[1].Substring(3), Chat = f["chat_id"], Text = f.TryGetValue("text", out string t) ? t : f.TryGetValue("caption", out t) ? t : "", FileName = fileName, File = file };
			lock (Sent)
				Sent.Add(sent);
			if (Folder != null && file != null)
				File.WriteAllBytes(Path.Combine(Folder, fileName), file);
			Console.WriteLine(sent.Method + " " + sent.Chat + " (bot " + sent.Token.Split(':')[0] + "): " + sent.Text.Replace("\n", " | ") + (file == null ? "" : " [" + fileName + ", " + file.Length + " bytes]"));
		}
		answer = answer ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { ok = true, result }));
		c.Response.OutputStream.Write(answer, 0, answer.Length);
		c.Response.Close();
	}

	static void Main(string[] args)
	{
		var bot = new BotApi(int.Parse(args[0])) { Folder = args.Length > 1 ? args[1] : null };
		Console.WriteLine("Bot API on http://127.0.0.1:" + args[0]);
		for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
		{
			string[] w = line.Split(new[] { ' ' }, 3);
			if (w[0] == "text")
				bot.Text(long.Parse(w[1]), w[2]);
			else if (w[0] == "document")
				bot.Document(long.Parse(w[1]), w[2]);
		}
		bot.Stop();
	}
}
