using System;
using System.IO;
using System.Linq;
using Xunit;

public class TesterTests
{
	// Runs a tester over the suite folder and returns what it printed
	static string RunTester(Test.Tester t, string suite)
	{
		var old = Console.Out;
		var sw = new StringWriter();
		Console.SetOut(sw);
		try { t.Test(suite); }
		finally { Console.SetOut(old); }
		return sw.ToString();
	}

	static string Case(string suite, string name, string main, string sactd)
	{
		var dir = Path.Combine(suite, name);
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "Main.sac"), main);
		File.WriteAllText(Path.Combine(dir, "0.sactd"), sactd);
		return Path.Combine(dir, "0.sactd");
	}

	static string[] Problems(string report)
		=> report.Split('\n').Where(l => l.Contains("Warning") || l.Contains("Error") || l.Contains("Exception")).ToArray();

	// First run records the expectations of new cases, the second run passes on them and changes nothing
	[Fact]
	public void CompTesterRecordsThenPasses()
	{
		var suite = H.Dir();
		var ok = Case(suite, "ok", "a=2\nOutput \"a=\"+Str(a*3)\n", "");
		var err = Case(suite, "err", "Output \"x\"\nFrobnicate 1\n", "#ExpCompErr\n");
		var first = RunTester(new Test.CompTester(), suite);
		Assert.Equal(2, Problems(first).Count(l => l.StartsWith("Warning! .sactd updated for")));
		Assert.Contains("#ExpOptCode\n (file Main.sac)\n\\#\nOutput \"a=6\" [Const]", File.ReadAllText(ok));
		Assert.Contains("#ExpCompErr\nUnknown command: 'Frobnicate 1'", File.ReadAllText(err));
		var recorded = new[] { ok, err }.Select(File.ReadAllText).ToArray();
		Assert.Empty(Problems(RunTester(new Test.CompTester(), suite)));
		Assert.Equal(recorded, new[] { ok, err }.Select(File.ReadAllText).ToArray());
	}

	[Fact]
	public void ExecTesterRecordsOutputAndErrorThenPasses()
	{
		var suite = H.Dir();
		var ok = Case(suite, "ok", "Call \"#f\"\nOutput \"back\"\nJump \"\"\n#f\nOutput \"in f\"\n", "");
		var err = Case(suite, "err", "Output \"before\"\nRandom r\nSleep Floor(r)-1\n", "#ExpExecErr\n");
		RunTester(new Test.ExecTester(), suite);
		Assert.Contains("#ExpOtp\nin f\nback\n%stoped\n", File.ReadAllText(ok));
		Assert.Contains("#ExpOtp\nbefore\n", File.ReadAllText(err));
		Assert.Contains("#ExpExecErr\nInvalid sleep length -1", File.ReadAllText(err));
		var recorded = new[] { ok, err }.Select(File.ReadAllText).ToArray();
		Assert.Empty(Problems(RunTester(new Test.ExecTester(), suite)));
		Assert.Equal(recorded, new[] { ok, err }.Select(File.ReadAllText).ToArray());
	}
}
