using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;
using Xunit;
using EPI = ExprParser_implementation______.ExprParser_implementation______;

// Expressions as the statements use them, OptExprWrapper.FromExpr(Expr.FromString(text), null)
public class ExprTests
{
	static OptExprWrapper W(string text) => OptExprWrapper.FromExpr(Expr.FromString(text), null);

	// vars: name/value pairs, a double is a num variable, a string a str variable
	static object Calc(OptExprWrapper w, object[] vars)
	{
		var n = new Dictionary<string, double>();
		var s = new Dictionary<string, string>();
		for (int i = 0; i < vars.Length; i += 2)
			if (vars[i + 1] is double d) n[(string)vars[i]] = d; else s[(string)vars[i]] = (string)vars[i + 1];
		return w.Calc(n, s);
	}

	// the same wrapper with the variables' kinds known, as the optimizer leaves it
	static OptExprWrapper Typed(OptExprWrapper w, object[] vars)
	{
		var n = new HashSet<string>();
		var s = new HashSet<string>();
		for (int i = 0; i < vars.Length; i += 2)
			(vars[i + 1] is double ? n : s).Add((string)vars[i]);
		return w.Optimize(n, s);
	}

	static OptExprBase Lit(object v) => v is double d ? new OptNLiteralExpr(d) : (OptExprBase)new OptSLiteralExpr((string)v);

	// acceptance values: text, variables, result
	static readonly object[][] Acceptance =
	{
		new object[] { "Length(\"abc\")+2*3^2", new object[0], 21.0 },
		new object[] { "\"n=\"+x", new object[] { "x", 5.0 }, "n=5" },
		new object[] { "Floor(7/2)", new object[0], 3.0 },
		new object[] { "Num(\"4.5\")*2", new object[0], 9.0 },
		new object[] { "KeyCode(\"A\")", new object[0], 65.0 },
		new object[] { "a+b", new object[] { "a", 1.0, "b", 2.0 }, 3.0 },
		new object[] { "a+b", new object[] { "a", "1", "b", "2" }, "12" },
		// ^ and a function over a variable compute their operands first
		new object[] { "x^2+Floor(x/2)", new object[] { "x", 3.0 }, 10.0 },
	};

	[Fact]
	public void Evaluates_acceptance_values_at_run_time()
	{
		foreach (var c in Acceptance)
		{
			var w = W((string)c[0]);
			var vars = (object[])c[1];
			Assert.Equal(c[2], Calc(w, vars));
			Assert.Equal(c[2], Calc(Typed(w, vars), vars));
		}
	}

	[Fact]
	public void Folds_acceptance_values_after_literals_replace_variables()
	{
		foreach (var c in Acceptance)
		{
			var w = W((string)c[0]);
			var vars = (object[])c[1];
			for (int i = 0; i < vars.Length; i += 2)
				w = w.ReplaceVar((string)vars[i], Lit(vars[i + 1]), new string[0], new string[0], new string[0]);
			w = w.Optimize(new HashSet<string>(), new HashSet<string>());
			Assert.IsAssignableFrom<IOptLiteralExpr>(w.GetMain());
			Assert.Equal(c[2], w.GetMain().GetRes());
			Assert.Equal(c[2] is string s ? "\"" + s + "\"" : c[2].ToString(), w.ToString());
		}
	}

	[Fact]
	public void Saved_and_loaded_expression_prints_and_computes_the_same()
	{
		// every node kind: literals (escaped, null), N/S/O variables, the eight functions, ^, -, * /, the three sums
		var vars = new object[] { "x", 3.0, "s", "7", "o", 4.0 };
		var texts = new[]
		{
			"\"a\\\"b\\\\\"+Str(2^x)+Length(s)+Str(Floor(-x/3))+Str(Round(x*1.5)+Ceil(x/2))",
			"Str(Num(s)-KeyCode(\"B\"))+(o+x+null)+Str(DeflyNum(o)-1)",
		};
		foreach (var t in texts)
			foreach (var w in new[] { W(t), Typed(W(t), new object[] { "x", 3.0, "s", "7" }) })
			{
				var ms = new MemoryStream();
				w.Save(new BinaryWriter(ms));
				ms.Position = 0;
				var l = OptExprWrapper.Load(new BinaryReader(ms));
				Assert.Equal(ms.Length, ms.Position);
				Assert.Equal(w.ToString(), l.ToString());
				Assert.True(w.IsSame(l));
				Assert.Equal(Calc(w, vars), Calc(l, vars));
			}
	}

	[Fact]
	public void Unknown_function_wrong_argument_count_and_malformed_text_are_errors_that_say_what()
	{
		var unk = Assert.Throws<ExprSyntaxException>(() => W("1+Foo(2)"));
		Assert.Contains("Foo", unk.Message);

		var cnt = Assert.Throws<InvalidFuncParamCountException>(() => W("Floor(1, 2)"));
		Assert.Contains("Floor", cnt.Message);
		Assert.Contains("2", cnt.Message);
		Assert.Contains("Str", Assert.Throws<InvalidFuncParamCountException>(() => W("Str()")).Message);

		foreach (var (text, why) in new[]
		{
			("1+", "end"), ("(1+2", "')'"), ("2 3", "'3'"), ("\"abc", "unterminated"), ("\"a\\qb\"", "escape"), ("1+#", "'#'"),
		})
		{
			var e = Assert.Throws<ExprSyntaxException>(() => W(text));
			Assert.Contains(text, e.Message);
			Assert.Contains(why, e.Message);
		}
	}

	[Fact]
	public void Arithmetic_other_than_plus_and_typed_functions_reject_strings()
	{
		// known at parse time
		Assert.Contains("Length", Assert.Throws<InvalidFuncParamTypesException>(() => W("Length(5)")).Message);
		Assert.Throws<ExpectedNumValueException>(() => W("\"a\"-1"));
		// known only at run time
		Assert.Throws<ExpectedNumValueException>(() => Calc(W("x*2"), new object[] { "x", "a" }));
		Assert.Contains("Length", Assert.Throws<InvalidFuncParamTypesException>(() => Calc(W("Length(x)"), new object[] { "x", 5.0 })).Message);
		Assert.Contains("Nope", Assert.Throws<StmParser.UnknownKeyNameException>(() => Calc(W("KeyCode(k)"), new object[] { "k", "Nope" })).Message);
	}

	[Fact]
	public void Plus_decides_each_step_left_to_right_at_run_time_and_when_folded()
	{
		foreach (var (text, v, res) in new[]
		{
			("1+2+x", (object)"a", (object)"3a"), ("1+2+x", 4.0, 7.0), ("x+1+2", "a", "a12"), ("x+(1+2)", "a", "a3"), ("x+null", 1.0, 1.0),
		})
		{
			Assert.Equal(res, Calc(W(text), new object[] { "x", v }));
			var f = W(text).ReplaceVar("x", Lit(v), new string[0], new string[0], new string[0]).Optimize(new HashSet<string>(), new HashSet<string>());
			Assert.Equal(res, f.GetMain().GetRes());
		}
	}

	[Fact]
	public void Power_with_a_literal_base_folds_its_literal_exponents_into_a_new_literal()
	{
		var b = new OptNLiteralExpr(2);
		var p = new OptNPowExpr(new List<OptNExprBase> { b, new OptNLiteralExpr(3), new OptNVarExpr(new[] { 2.0 }, 0) });
		var o = (OptNPowExpr)p.Optimize(new[] { "x" }, new string[0], new string[0]);
		Assert.Equal(new[] { 8.0, 2.0 }, new[] { ((OptNLiteralExpr)o.Positive[0]).res, b.res });
		Assert.Equal("(2^3^x)", p.ToString(new[] { "x" }, new string[0], new string[0]));
	}

	[Fact]
	public void SmartSplit_keeps_strings_and_parentheses_together()
	{
		Assert.Equal(new[] { "Output", "\"a \\\" b\"+(1 + 2)", "x" }, EPI.SmartSplit("Output \"a \\\" b\"+(1 + 2) x", " ", -1));
		Assert.Equal(new[] { "v", "\"=\"+(a=b)=c" }, EPI.SmartSplit("v=\"=\"+(a=b)=c", "=", 2));
	}

	[Fact]
	public void Escapes_written_by_EscapeStrSyms_are_read_back_by_the_parser()
	{
		var s = "q\\\"\n\r\t;";
		var text = "\"" + EPI.EscapeStrSyms(s) + "\"";
		Assert.Equal("\"q\\\\\\\"\\n\\r\\t;\"", text);
		var w = W(text);
		Assert.Equal(s, Calc(w, new object[0]));
		Assert.Equal(text, w.ToString());
	}
}
