using System;
using System.IO;
using System.Text;
using MiscData;
using StmParser;

// The tests share Console (the tester's report) and the User32 stand-in's state: one at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Scripts written into a new temporary folder, compiled and run as a caller of the engine does.
static class H
{
	// Writes name/text pairs into a new temporary folder and returns its path
	public static string Dir(params string[] files)
	{
		var dir = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		for (int i = 0; i < files.Length; i += 2)
			File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
		return dir;
	}

	public static ExecParams Params(bool suppr = true, bool lib = false)
	{
		var ep = new ExecParams();
		ep.SetDefaults();
		ep.SupprIO = suppr;
		ep.lib_mode = lib;
		return ep;
	}

	// Compiles Main.sac (text main) with the other name/text pairs beside it
	public static Script Compile(string main, params string[] others)
	{
		var dir = Dir(others);
		File.WriteAllText(Path.Combine(dir, "Main.sac"), main);
		return new Script(Path.Combine(dir, "Main.sac"), Params());
	}

	// Executes the script from its start and returns its output, a line each
	public static string Run(Script s)
	{
		var sb = new StringBuilder();
		s.otp = a => sb.Append(a).Append('\n');
		s.Execute();
		return sb.ToString();
	}
}
