// Example for the SAC engine library.
//   Run file.sac          compiles the script, prints its optimized code and executes it for real
//   Run file.sac out.sac  compiles the script in lib mode and saves it as a precompiled library (FRef "out.sac")
using System;
using MiscData;
using StmParser;

static class Run
{
	static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: Run file.sac [out.sac]");
			return 2;
		}
		var ep = new ExecParams();
		ep.SetDefaults();
		ep.lib_mode = args.Length > 1;
		var script = new Script(args[0], ep);
		Console.WriteLine("--- optimized code ---");
		Console.Write(script);
		if (ep.lib_mode)
		{
			script.SaveLib(args[1]);
			Console.WriteLine("--- saved " + args[1] + " ---");
			return 0;
		}
		Console.WriteLine("--- output ---");
		script.otp = Console.WriteLine;
		script.Execute();
		return 0;
	}
}
