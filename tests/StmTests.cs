using System;
using System.IO;
using MiscData;
using StmParser;
using Xunit;

// Scripts compiled with new Script(path, ep), printed, executed, saved and loaded
public class StmTests
{
	// a two-file script with every statement and directive; lib.sac is reached through FRef and "lib.sac#f"
	const string Lib =
		"SngDef total=num:readonly\n" +
		"SngDef greet=str:const=\"hi\"\n" +
		"#f\n" +
		"total=total+n\n" +
		"Output greet+\" \"+Str(total)\n";
	const string Main =
		"FRef \"lib.sac\"\n" +
		"SngDef n=num\n" +
		"SngDef title=str\n" +
		"SngDef k=num:const=1+2\n" +
		"title=\"n\"\n" +
		"n=1\n" +
		"#loop\n" +
		"\tCall \"lib.sac#f\"\n" +
		"\tn=n+1\n" +
		"\tRandom r\n" +
		"\tJumpIf n < k \"#loop\" \"#end\"\n" +
		"#end\n" +
		"CallIf r < 1 \"#out\" \"#bad\"\n" +
		"Sleep 1\n" +
		"MousePos 10 20\n" +
		"MouseD 1\n" +
		"GetKey 1 d\n" +
		"MouseU 1\n" +
		"Mouse 2 1\n" +
		"MouseP 4\n" +
		"GetKey KeyCode(\"A\") a\n" +
		"Output \"d=\"+Str(d)+\" a=\"+Str(a)\n" +
		"Jump \"\"\n" +
		"#out\n" +
		"Output title+\"=\"+Str(n)\n" +
		"Jump \"\"\n" +
		"#bad\n" +
		"Output \"bad\"\n" +
		"Jump \"\"\n" +
		"#never\n" +
		"CallIf 1 = 1 \"#never\" \"\"\n";
	const string Out = "hi 1\nhi 3\nn=3\nd=1 a=1\n";

	static Script Two() => H.Compile(Main, "lib.sac", Lib);

	// runs s with key A (65) held down in the simulated devices
	static string RunSuppr(Script s)
	{
		s.SupprIO.ks[65] = 128;
		return H.Run(s);
	}

	static Exception CompileError(string main, params string[] others) => Record.Exception(() => H.Compile(main, others));

	[Fact]
	public void Two_file_script_compiles_and_prints_its_optimized_code()
	{
		Assert.Equal(
			" (file lib.sac)\n#\n\n#f\n" +
			"total=(total+n) // obj: total, n\n" +
			"Output (\"hi \"+Str(total)) // obj: total\n" +
			" (file Main.sac)\n#\n" +
			"title=\"n\"\nn=1\n" +
			"#loop\n" +
			"Call \"lib.sac#f\" [Const]\n" +
			"n=(n+1) // obj: n\n" +
			"Random r [Const]\n" +
			"JumpIf n < 3 \"Main.sac#loop\" \"Main.sac#end\" // obj: n\n" +
			"#end\n" +
			"CallIf r < 1 \"Main.sac#out\" \"Main.sac#bad\" // obj: r\n" +
			"Sleep 1 [Const]\n" +
			"MousePos 10 20 [Const]\n" +
			"MouseD 1 [Const]\n" +
			"GetKey 1 d [Const]\n" +
			"MouseU 1 [Const]\n" +
			"MouseD 2 [Const]\n" +
			"MouseP 4 [Const]\n" +
			"GetKey 65 a [Const]\n" +
			"Output (\"d=\"+Str(d)+\" a=\"+Str(a)) // num: d, a\n" +
			"Return\n" +
			"#out\n" +
			"Output (title+\"=\"+Str(n)) // obj: title, n\n" +
			"Return\n" +
			"#bad\n" +
			"Output \"bad\" [Const]\n" +
			"Return\n" +
			"#never\n" +
			"Call \"Main.sac#never\" [Wrapped]\n",
			Two().ToString());
	}

	[Fact]
	public void Executes_with_suppressed_IO_through_otp_and_the_simulated_devices()
	{
		var s = Two();
		Assert.Equal(Out, RunSuppr(s));
		var io = s.SupprIO;
		Assert.Equal(new byte[] { 1, 129, 1 }, new[] { io.ks[1], io.ks[2], io.ks[4] }); // 128 = down, 1 = toggled
		Assert.Equal(10, io.mX);
		Assert.Equal(20, io.mY);
	}

	[Fact]
	public void Executes_in_real_mode_through_the_User32_stand_in()
	{
		var dir = H.Dir("Main.sac",
			"MousePos 5 6\nMouseD 6\nGetKey 6 a\nMouseU 6\nGetKey 6 b\nOutput Str(a)+Str(b)\n" +
			// extra buttons 5 and 6 (XBUTTON1, XBUTTON2) through a button code known only at run time
			"Random r\nx=Floor(r)+5\nMouseD x\nGetKey 5 c\nMouse x+1 Floor(r)+1\nGetKey 6 d\nMouseP x\nGetKey 5 e\nOutput Str(c)+Str(d)+Str(e)\n");
		var s = new Script(Path.Combine(dir, "Main.sac"), H.Params(suppr: false));
		Assert.Null(s.SupprIO);
		Assert.Equal("10\n110\n", H.Run(s));
	}

	[Fact]
	public void Serialized_script_loads_and_prints_and_runs_the_same()
	{
		var s = Two();
		var ms = new MemoryStream();
		s.Serialize(ms);
		var l = Script.LoadNew(s.read_start_lbl_name, new MemoryStream(ms.ToArray()), H.Params());
		Assert.Equal(s.ToString(), l.ToString());
		Assert.Equal(Out, RunSuppr(l));
		RunSuppr(s);
		Assert.Equal(s.SupprIO.ks, l.SupprIO.ks);
		Assert.Equal((s.SupprIO.mX, s.SupprIO.mY), (l.SupprIO.mX, l.SupprIO.mY));
	}

	[Fact]
	public void Precompiled_library_is_pulled_in_with_FRef_and_runs_the_same()
	{
		var dir = H.Dir("lib.sac", Lib);
		var lib = new Script(Path.Combine(dir, "lib.sac"), H.Params(lib: true));
		var bin = Path.Combine(H.Dir(), "lib.bin.sac");
		lib.SaveLib(bin);
		Assert.StartsWith("!PreComp=", File.ReadAllText(bin));
		Assert.Throws<CannotExecInLibModeException>(() => lib.Execute());

		File.WriteAllText(Path.Combine(Path.GetDirectoryName(bin), "Main.sac"), Main.Replace("lib.sac", "lib.bin.sac"));
		var s = new Script(Path.Combine(Path.GetDirectoryName(bin), "Main.sac"), H.Params());
		Assert.Equal(Two().ToString().Replace("lib.sac", "lib.bin.sac"), s.ToString());
		Assert.Equal(Out, RunSuppr(s));
	}

	[Fact]
	public void Labels_are_string_expressions_resolved_against_the_file_that_names_them()
	{
		var dir = H.Dir("Main.sac",
			"FRef \"sub/a.sac\"\nCall \"sub/a.sac#f\"\nRandom r\nJump \"#l\"+Str(Floor(r)+1)\n#l0\nOutput \"l0\"\n#l1\nOutput \"l1\"\n");
		Directory.CreateDirectory(Path.Combine(dir, "sub"));
		File.WriteAllText(Path.Combine(dir, "sub", "a.sac"), "FRef \"b.sac\"\n#f\nCall \"b.sac#g\"\n");
		File.WriteAllText(Path.Combine(dir, "sub", "b.sac"), "#g\nOutput \"g\"\n");
		Assert.Equal("g\nl1\n", H.Run(new Script(Path.Combine(dir, "Main.sac"), H.Params())));
	}

	[Fact]
	public void Parse_errors_name_what_is_wrong()
	{
		var few = CompileError("Output \"a\"\nSleep\n");
		Assert.IsType<InsufficientStmParamCount>(few);
		Assert.Contains("Sleep", few.Message);
		Assert.Contains("Main.sac", Assert.IsType<InsufficientStmParamCount>(CompileError("Mouse 1\n")).Message);

		var unk = CompileError("Frobnicate 1 2\n");
		Assert.IsType<UnknownCommandException>(unk);
		Assert.Contains("Frobnicate", unk.Message);

		var cmp = CompileError("JumpIf 1 ! 1 \"\" \"\"\n");
		Assert.IsType<InvalidCompNameException>(cmp);
		Assert.Contains("!", cmp.Message);

		var dup = CompileError("#a\nOutput \"1\"\n#a\nOutput \"2\"\n");
		Assert.IsType<DuplicateLabelNameException>(dup);
		Assert.Contains("#a", dup.Message);

		var lbl = CompileError("#a\nJump \"#nope\"\n");
		Assert.IsType<LabelNotFoundException>(lbl);
		Assert.Contains("#nope", lbl.Message);

		var file = CompileError("FRef \"missing.sac\"\n");
		Assert.IsType<RefFileNotFound>(file);
		Assert.Contains("missing.sac", file.Message);
	}

	[Fact]
	public void Global_definitions_guard_consts_readonly_and_types()
	{
		var cst = CompileError("SngDef lim=num:const=5\nlim=6\n");
		var ro = CompileError("FRef \"g.sac\"\nglob=1\n", "g.sac", "SngDef glob=num:readonly\n#x\nglob=0\n");
		var typ = CompileError("SngDef both=num\nSngDef both=str\n");
		Assert.IsType<CannotOverrideConstException>(cst);
		Assert.IsType<CannotOverrideReadonlyException>(ro);
		Assert.IsType<ConflictingVarTypesException>(typ);
		// the file that defines a readonly global may write it; SngDef names are lower-cased
		Assert.Equal("1\n", H.Run(H.Compile("SngDef Glob=num:readonly\nglob=1\nOutput Str(glob)\n")));
		// a file first read when serializing (its label was a variable) meets consts already used up (null): an error, not a crash
		var g = Path.Combine(H.Dir("g.sac", "SngDef k=num:const=1\n#f\n"), "g.sac");
		var late = H.Compile("SngDef k=num:const=1\nf=\"" + g + "#f\"\nCall f\n");
		Assert.IsType<CannotOverrideConstException>(Record.Exception(() => late.Serialize(new MemoryStream())));

		Assert.Contains("lim", cst.Message);
		Assert.Contains("glob", ro.Message);
		Assert.Contains("both", typ.Message);
	}

	[Fact]
	public void Negative_sleep_invalid_mouse_button_and_missing_label_fail_when_compiled_or_when_run()
	{
		// known when compiling: a compile error
		Assert.Contains("-1", Assert.IsType<InvalidSleepLengthException>(CompileError("Output \"a\"\nSleep 0-1\n")).Message);
		Assert.Contains("3", Assert.IsType<InvalidMouseKeyCodeException>(CompileError("Output \"a\"\nMouseD 3\n")).Message);
		foreach (var (main, type, name) in new[]
		{
			("Sleep Floor(r)-1", typeof(InvalidSleepLengthException), "-1"),
			("MouseP Floor(r)+3", typeof(InvalidMouseKeyCodeException), "3"),
			("Jump \"#l\"+Str(Floor(r))", typeof(LabelNotFoundException), "#l0"),
		})
		{
			var s = H.Compile("Random r\nOutput \"a\"\n" + main + "\nOutput \"b\"\n");
			var sb = new System.Text.StringBuilder();
			s.otp = a => sb.Append(a).Append('\n');
			var e = Record.Exception(() => s.Execute());
			Assert.IsType(type, e);
			Assert.Contains(name, e.Message);
			Assert.Equal("a\n", sb.ToString());
		}
	}

	[Fact]
	public void Call_stack_holds_10000_nested_calls_and_no_more()
	{
		string deep(int n) => "n=0\nCall \"#f\"\nOutput \"done\"\nJump \"\"\n#f\nn=n+1\nJumpIf n < " + n + " \"#deeper\" \"\"\n#deeper\nCall \"#f\"\n";
		Assert.Equal("done\n", H.Run(H.Compile(deep(10000))));
		var e = Assert.IsType<CallStackOverflowException>(Record.Exception(() => H.Run(H.Compile(deep(10001)))));
		Assert.Contains("10000", e.Message);
	}

	[Fact]
	public void Script_with_a_StartPos_block_starts_only_there()
	{
		var s = H.Compile("Output \"main\"\n#s\nStartPos\nCall \"#t\"\nOutput \"s\"\n#t\nOutput \"t\"\n");
		Assert.True(s.start_pos_def);
		var sb = new System.Text.StringBuilder();
		s.otp = a => sb.Append(a).Append('\n');
		s.Execute(s.read_start_lbl_name + "#s");
		Assert.Equal("t\ns\nt\n", sb.ToString());
		Assert.Contains("StartPos", Assert.IsType<CanOnlyStartFromStartPosException>(Record.Exception(() => s.Execute(s.read_start_lbl_name + "#t"))).Message);
		Assert.IsType<CanOnlyStartFromStartPosException>(Record.Exception(() => s.Execute()));
	}
}
