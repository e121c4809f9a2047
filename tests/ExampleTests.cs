using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ExampleTests
{
	// Starts the example program as a user does, in dir; returns what it printed on stdout and stderr
	static string Run(string dir, string args)
	{
		var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Run.exe");
		var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
		{
			WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
		};
		using (var p = Process.Start(psi))
		{
			var err = p.StandardError.ReadToEndAsync();
			var res = p.StandardOutput.ReadToEnd() + err.Result;
			p.WaitForExit();
			Assert.True(p.ExitCode == 0, res);
			return res;
		}
	}

	[Fact]
	public void SavesALibraryThatAnotherScriptRuns()
	{
		var dir = H.Dir("lib.sac", "SngDef greeting=str:const=\"Hello\"\n#hi\nOutput greeting+\"!\"\nMousePos 10 20\n",
			"main.sac", "FRef \"lib.bin.sac\"\nCall \"lib.bin.sac#hi\"\nOutput \"done\"\n");
		Assert.Contains("--- saved lib.bin.sac ---", Run(dir, "lib.sac lib.bin.sac"));
		var res = Run(dir, "main.sac");
		Assert.Contains("--- output ---\nHello!\ndone\n", res);
		Assert.Contains("User32: SetCursorPos(10, 20)", res);
	}
}
