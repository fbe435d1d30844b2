// Stand-in for EzSmb (not served): a file or folder on a network share, read and written on SMBLibrary's SMB2 client.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace EzSmb
{
	public enum NodeType { File, Folder }

	public class Node
	{
		string host, share, path, user, password;
		int port;
		public string Name { get; private set; }
		public string FullPath { get; private set; }
		public NodeType Type { get; private set; }

		// path: \\host\share\folder, host\share\folder or host/share/folder; host may be host:port.
		public static async Task<Node> GetNode(string path, string userName, string password, bool throwException = false)
		{
			try
			{
				var p = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
				var a = p[0].Split(':');
				var n = new Node { host = a[0], port = a.Length > 1 ? int.Parse(a[1]) : 445, share = p[1], path = string.Join("\\", p.Skip(2)), user = userName, password = password, FullPath = string.Join("\\", p), Name = p.Last() };
				n.Type = await Task.Run(() => n.Use(n.path, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, 0, (s, h) =>
				{
					Check(s.GetFileInformation(out var i, h, FileInformationClass.FileBasicInformation));
					return ((FileBasicInformation)i).FileAttributes.HasFlag(FileAttributes.Directory) ? NodeType.Folder : NodeType.File;
				}));
				return n;
			}
			catch (Exception) when (!throwException)
			{
				return null;
			}
		}

		public Task<bool> Write(Stream stream, string fileName) => Try(path == "" ? fileName : path + "\\" + fileName, AccessMask.GENERIC_WRITE, CreateDisposition.FILE_OVERWRITE_IF, (s, h) =>
		{
			var buf = new byte[s.MaxWriteSize];
			stream.Position = 0;
			for (int n, off = 0; (n = stream.Read(buf, 0, buf.Length)) > 0; off += n)
				Check(s.WriteFile(out _, h, off, n == buf.Length ? buf : buf.Take(n).ToArray()));
			return true;
		}, false);

		public Task<MemoryStream> Read() => Try(path, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, (s, h) =>
		{
			var m = new MemoryStream();
			NTStatus st;
			while ((st = s.ReadFile(out var data, h, m.Length, (int)s.MaxReadSize)) == NTStatus.STATUS_SUCCESS && data.Length > 0)
				m.Write(data, 0, data.Length);
			if (st != NTStatus.STATUS_END_OF_FILE)
				Check(st);
			m.Position = 0;
			return m;
		}, null);

		Task<T> Try<T>(string name, AccessMask access, CreateDisposition disposition, Func<ISMBFileStore, object, T> work, T failed) => Task.Run(() =>
		{
			try { return Use(name, access, disposition, CreateOptions.FILE_NON_DIRECTORY_FILE, work); }
			catch (Exception) { return failed; }
		});

		// One connection per call: connect, log in, open the share and the file, do the work, close all.
		T Use<T>(string name, AccessMask access, CreateDisposition disposition, CreateOptions options, Func<ISMBFileStore, object, T> work)
		{
			var c = new Client();
			if (!c.Connect(Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork), port))
				throw new IOException("Cannot connect to " + host);
			try
			{
				Check(c.Login("", user, password));
				var s = c.TreeConnect(share, out var st);
				Check(st);
				Check(s.CreateFile(out var h, out _, name, access | AccessMask.SYNCHRONIZE, FileAttributes.Normal, ShareAccess.Read | ShareAccess.Write, disposition, options | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null));
				try { return work(s, h); }
				finally
				{
					s.CloseFile(h);
					s.Disconnect();
				}
			}
			finally { c.Disconnect(); }
		}

		static void Check(NTStatus status)
		{
			if (status != NTStatus.STATUS_SUCCESS)
				throw new IOException(status.ToString());
		}

		class Client : SMB2Client
		{
			public bool Connect(IPAddress address, int port) => Connect(address, SMBTransportType.DirectTCPTransport, port);
		}
	}
}
