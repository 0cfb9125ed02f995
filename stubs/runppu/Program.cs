// Stand-in for the SDK's simulator runppu.exe: it runs no app; it states the body.bin it was given
// and its working folder, and fails when the body.bin is missing.
using System;
using System.IO;

static class Program
{
	static int Main (string[] args)
	{
		if (args.Length != 1 || !File.Exists (args [0])) {
			Console.Error.WriteLine ("runppu: no body.bin: " + string.Join (" ", args));
			return 1;
		}
		Console.WriteLine ("runppu: running {0}", Path.GetFullPath (args [0]));
		Console.WriteLine ("runppu: working folder {0}", Environment.CurrentDirectory);
		return 0;
	}
}
