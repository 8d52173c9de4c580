// Stand-in for the game engine, spring.exe (the engine is not here). It reads the start script it
// is given, prints what it got, stays up for ENGINE_SECONDS seconds (default 10) as a running game
// would, then exits.
using System;
using System.IO;
using System.Threading;

class Engine
{
	static void Main(string[] args)
	{
		string script = args.Length > 0 ? args[0] : "script.txt";
		Console.WriteLine("engine stand-in: starting the game of {0}", Path.GetFullPath(script));
		foreach (string line in File.ReadAllLines(script))
			Console.WriteLine("  " + line);
		string seconds = Environment.GetEnvironmentVariable("ENGINE_SECONDS");
		Thread.Sleep(TimeSpan.FromSeconds(seconds == null ? 10 : int.Parse(seconds)));
		Console.WriteLine("engine stand-in: game over");
	}
}
