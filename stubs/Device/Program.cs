// Stand-in for the tablet: `Device FOLDER` starts the app in that device folder, prints the screen, then runs
// the commands read from standard input (one a line) until `quit` or the end.
using System;
using System.Reflection;

static class Program
{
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
		Environment.Exit(0);
	}
}
