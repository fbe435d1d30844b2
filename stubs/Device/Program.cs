// Stand-in for the tablet: `Device FOLDER` starts the app in that device folder, prints the screen, then runs
// the commands read from standard input (one a line) until `quit` or the end.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

static class Program
{
	[DllImport("libc")]
	static extern void _exit(int status);

	static void Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: Device FOLDER");
			Environment.Exit(2);
		}
		Assembly.Load("WorkTime");
		Host.Device.Echo = true;
		Host.Device.Start(args[0]);
		Host.Device.Execute("screen");
		for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
			Host.Device.Execute(line);
		Host.Device.Stop();
		// Returning lets the app's running threads finish (Environment.Exit can spin on Mono while one is in a type's first
		// setup), unseen; threads that never end (mail checker, web server) are cut off after 10 s.
		Host.Device.Echo = false;
		new Thread(() => { Thread.Sleep(10000); _exit(0); }) { IsBackground = true }.Start();
	}
}
