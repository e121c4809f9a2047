using System;
using System.Linq;
using Xunit;

// The block optimizer, seen through the printed optimized code and the executed output.
public class OptimizerTests
{
	// The statements printed under label lbl ("#" = the entry block), up to the next label
	static string Blk(string code, string lbl)
	{
		var i = code.IndexOf("\n" + lbl + "\n", StringComparison.Ordinal);
		Assert.True(i >= 0, "no block " + lbl + " in:\n" + code);
		i += lbl.Length + 2;
		var j = code.IndexOf("\n#", i, StringComparison.Ordinal);
		return j < 0 ? code.Substring(i) : code.Substring(i, j - i);
	}

	// The line of block text that starts with prefix
	static string Line(string blk, string prefix)
	{
		var l = blk.Split('\n').FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal));
		Assert.True(l != null, "no line " + prefix + " in:\n" + blk);
		return l;
	}

	// A block reached by a call: its variables are unknown to the optimizer, x is 3 at run time
	const string CallF = "x=3\nCall \"#f\"\nJump \"\"\n#f\n";

	[Fact]
	public void ConstantsPropagateIntoLaterStatements()
	{
		var s = H.Compile("a=2\nb=a*3\nOutput \"b=\"+b\n");
		var code = Blk(s.ToString(), "#");
		Assert.Contains("Output \"b=6\" [Const]", code);
		Assert.DoesNotContain("*", code);
		Assert.Equal("b=6\n", H.Run(s));
	}

	[Fact]
	public void StoreOverwrittenBeforeReadIsGone()
	{
		var s = H.Compile(CallF + "a=x+1\na=x+2\nOutput \"a=\"+a\n");
		var f = Blk(s.ToString(), "#f");
		Assert.DoesNotContain("x+1", f);
		Assert.Contains("x+2", Line(f, "a="));
		Assert.Equal("a=5\n", H.Run(s));
	}

	[Fact]
	public void ValueUsedOnceIsInlined()
	{
		var s = H.Compile(CallF + "a=x+5\nb=a*2\nOutput \"b=\"+b\n");
		var b = Line(Blk(s.ToString(), "#f"), "b=");
		Assert.Contains("x+5", b);
		Assert.DoesNotMatch(@"\ba\b", b);
		Assert.Equal("b=16\n", H.Run(s));
	}

	[Fact]
	public void JumpIfOnConstantsBecomesJump()
	{
		// the taken branch is a loop, so it stays a jump instead of being inlined
		var s = H.Compile("i=0\na=5\nJumpIf a = 5 \"#loop\" \"#no\"\n#no\nOutput \"no\"\nJump \"\"\n" +
			"#loop\nOutput \"i=\"+i\ni=i+1\nJumpIf i < 2 \"#loop\" \"\"\n");
		var main = Blk(s.ToString(), "#");
		Assert.DoesNotContain("JumpIf", main);
		Assert.Contains("Jump \"Main.sac#loop\" [Const]", main);
		Assert.Equal("i=0\ni=1\n", H.Run(s));
	}

	[Fact]
	public void ConstantJumpTargetIsInlinedButLoopIsNotUnrolled()
	{
		var s = H.Compile("Output \"start\"\nJump \"#init\"\n#init\ni=0\nJump \"#loop\"\n" +
			"#loop\nOutput \"i=\"+i\ni=i+1\nJumpIf i < 3 \"#loop\" \"#end\"\n#end\nOutput \"done\"\n");
		var code = s.ToString();
		var main = Blk(code, "#");
		Assert.DoesNotContain("#init", main);
		Assert.Contains("i=0", main);
		Assert.Contains("Jump \"Main.sac#loop\" [Const]", main);
		var loop = Blk(code, "#loop");
		Assert.Single(loop.Split('\n'), a => a.StartsWith("Output", StringComparison.Ordinal));
		Assert.Contains("JumpIf i < 3", loop);
		Assert.Equal("start\ni=0\ni=1\ni=2\ndone\n", H.Run(s));
	}

	[Fact]
	public void UnreachedEntryBlockTreatsUnsetVariablesAsNull()
	{
		// the entry block folds v to null; #f, reached by a call, keeps v
		var s = H.Compile("Output \"v=\"+v\nv=1\nCall \"#f\"\nJump \"\"\n#f\nOutput \"v=\"+v\n");
		var code = s.ToString();
		Assert.Contains("Output \"v=\" [Const]", Blk(code, "#"));
		Assert.Contains("+v", Line(Blk(code, "#f"), "Output"));
		Assert.Equal("v=\nv=1\n", H.Run(s));
	}

	[Fact]
	public void SecondOptimizeChangesNothing()
	{
		// a constant and WW, also after a call (Optimize has nulled the constants when it runs again),
		// and a JumpIf that folds in one pass and is inlined in the next
		var s = H.Compile("SngDef k=num:const=2\ni=0\nCall \"#f\"\nOutput \"w=\"+Str(WW*0+k)\nJump \"#loop\"\n" +
			"#f\nJumpIf k = 2 \"#g\" \"\"\n#g\nOutput \"f\"+i\nJump \"\"\n#loop\ni=i+1\nOutput \"i=\"+i\nJumpIf i < k+1 \"#loop\" \"#end\"\n#end\nOutput \"end\"\n");
		var code = s.ToString();
		const string otp = "f0\nw=2\ni=1\ni=2\ni=3\nend\n";
		Assert.Equal(otp, H.Run(s));
		s.Optimize();
		Assert.Equal(code, s.ToString());
		Assert.Equal(otp, H.Run(s));
	}
}
