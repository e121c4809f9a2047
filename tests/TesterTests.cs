using System;
using System.IO;
using System.Linq;
using Xunit;

public class TesterTests
{
	// A copy of the shipped suite's folder (TestComp or TestExec) with one more case, "new", that has no expectations yet
	static string Suite(string kind, string main, string sactd)
	{
		var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "TestSuite", kind);
		var suite = H.Dir();
		foreach (var f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
		{
			var to = Path.Combine(suite, f.Substring(shipped.Length + 1));
			Directory.CreateDirectory(Path.GetDirectoryName(to));
			File.Copy(f, to);
		}
		Directory.CreateDirectory(Path.Combine(suite, "new"));
		File.WriteAllText(Path.Combine(suite, "new", "Main.sac"), main);
		File.WriteAllText(Path.Combine(suite, "new", "0.sactd"), sactd);
		return suite;
	}

	// Runs the tester over the suite; returns the lines of its report that tell of a problem or an update
	static string[] RunTester(Test.Tester t, string suite)
	{
		var old = Console.Out;
		var sw = new StringWriter();
		Console.SetOut(sw);
		try { t.Test(suite); }
		finally { Console.SetOut(old); }
		return sw.ToString().Split('\n').Where(l => l.Contains("Warning") || l.Contains("Error") || l.Contains("Exception")).ToArray();
	}

	static string[] Settings(string suite)
		=> Directory.GetFiles(suite, "0.sactd", SearchOption.AllDirectories).OrderBy(f => f).Select(File.ReadAllText).ToArray();

	// The shipped cases pass as recorded; the new case is recorded on the first run and passes on the second
	static string CheckRecordsThenPasses(Func<Test.Tester> tester, string suite)
	{
		var update = "Warning! .sactd updated for " + Path.Combine(suite, "new");
		Assert.All(RunTester(tester(), suite), l => Assert.StartsWith(update, l));
		var recorded = Settings(suite);
		Assert.Empty(RunTester(tester(), suite));
		Assert.Equal(recorded, Settings(suite));
		return File.ReadAllText(Path.Combine(suite, "new", "0.sactd"));
	}

	[Fact]
	public void CompTesterPassesShippedSuiteAndRecordsNewCase()
	{
		var suite = Suite("TestComp", "a=2\nOutput \"a=\"+Str(a*3)\nFrobnicate 1\n", "#ExpCompErr\n");
		Assert.Contains("#ExpCompErr\nUnknown command: 'Frobnicate 1'", CheckRecordsThenPasses(() => new Test.CompTester(), suite));
	}

	[Fact]
	public void ExecTesterPassesShippedSuiteAndRecordsNewCase()
	{
		var suite = Suite("TestExec", "Call \"#f\"\nOutput \"back\"\nJump \"\"\n#f\nOutput \"in f\"\n", "");
		var rec = CheckRecordsThenPasses(() => new Test.ExecTester(), suite);
		Assert.Contains("#ExpOptCode\n (file Main.sac)\n\\#\nCall \"Main.sac\\#f\" [Const]", rec);
		Assert.Contains("#ExpOtp\nin f\nback\n%stoped", rec);
	}
}
