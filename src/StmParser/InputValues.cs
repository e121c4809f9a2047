using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser
{
	/// \~english
	/// <summary>Number operand of a statement: constant (S) or expression (D). GetCalc evaluates it into <c>res</c>.</summary>
	public abstract class InputNValue
	{
		public double res;
		
		public abstract InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn);
		public abstract InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);
		public abstract InputNValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn);
		public abstract bool IsSame(InputNValue v);
		public abstract IEnumerable<OptExprWrapper> GetAllExprs();
		public abstract Action<ExecutingContext> GetCalc();
		public abstract void Save(BinaryWriter bw);
		
		public static InputNValue Load(BinaryReader br)
		{
			var t = br.ReadByte();
			switch (t)
			{
				case 1: return new SInputNValue(br.ReadDouble());
				case 2: return new DInputNValue(OptExprWrapper.Load(br));
				default: throw new InvalidDataException($"Invalid number value kind {t} in compiled script");
			}
		}
	}
	
	public sealed class SInputNValue : InputNValue
	{
		public SInputNValue(double v) { res = v; }
		
		public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn) => this;
		public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => this;
		public override InputNValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn) => this;
		public override bool IsSame(InputNValue v) => v is SInputNValue s && s.res.Equals(res);
		public override IEnumerable<OptExprWrapper> GetAllExprs() => new OptExprWrapper[0];
		public override Action<ExecutingContext> GetCalc() => DInputNValue.Nop;
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write(res);
		}
		public override string ToString() => res.ToString(Script.nfi);
	}
	
	public sealed class DInputNValue : InputNValue
	{
		public OptExprWrapper e;
		internal static readonly Action<ExecutingContext> Nop = ec => { };
		
		public DInputNValue(string src)
			: this(OptExprWrapper.FromExpr(Expr.FromString(src), a => OptExprBase.AsDefinitelyNumExpr(a, null))) { }
		public DInputNValue(OptExprWrapper e) { this.e = e; }
		
		internal static double ToNum(object o, OptExprWrapper e)
			=> o is double d ? d : o == null ? 0 : throw new ExpectedNumValueException(e.GetMain());
		
		// A literal main folds into the S form
		InputNValue Simplify(OptExprWrapper ne)
		{
			if (ne.GetMain() is IOptLiteralExpr) return new SInputNValue(ToNum(ne.GetMain().GetRes(), ne));
			return ne.IsSame(e) ? this : new DInputNValue(ne);
		}
		
		public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn) => Simplify(e.Optimize(nvn, svn));
		public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => Simplify(e.FinalOptimize(nvn, svn, ovn));
		public override InputNValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			var ne = e.ReplaceVar(vname, oe, envn, esvn, eovn);
			return ne.IsSame(e) ? this : new DInputNValue(ne);
		}
		public override bool IsSame(InputNValue v) => v is DInputNValue d && e.IsSame(d.e);
		public override IEnumerable<OptExprWrapper> GetAllExprs() => new[] { e };
		public override Action<ExecutingContext> GetCalc() => ec => res = ToNum(e.Calc(ec.nvs, ec.svs), e);
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)2);
			e.Save(bw);
		}
		public override string ToString() => e.ToString();
	}
	
	/// \~english
	/// <summary>String operand of a statement: constant (S) or expression (D). GetCalc evaluates it into <c>res</c>.</summary>
	public abstract class InputSValue
	{
		public string res;
		
		public abstract InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn);
		public abstract InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);
		public abstract InputSValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn);
		public abstract bool IsSame(InputSValue v);
		public abstract IEnumerable<OptExprWrapper> GetAllExprs();
		public abstract Action<ExecutingContext> GetCalc();
		public abstract void Save(BinaryWriter bw);
		
		public static InputSValue Load(BinaryReader br)
		{
			var t = br.ReadByte();
			switch (t)
			{
				case 1: return new SInputSValue(br.ReadString());
				case 2: return new DInputSValue(OptExprWrapper.Load(br));
				default: throw new InvalidDataException($"Invalid string value kind {t} in compiled script");
			}
		}
	}
	
	public sealed class SInputSValue : InputSValue
	{
		public SInputSValue(string v) { res = v ?? ""; }
		
		public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn) => this;
		public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => this;
		public override InputSValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn) => this;
		public override bool IsSame(InputSValue v) => v is SInputSValue s && s.res == res;
		public override IEnumerable<OptExprWrapper> GetAllExprs() => new OptExprWrapper[0];
		public override Action<ExecutingContext> GetCalc() => DInputNValue.Nop;
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write(res);
		}
		public override string ToString()
			=> "\"" + ExprParser_implementation______.ExprParser_implementation______.EscapeStrSyms(res) + "\"";
	}
	
	public sealed class DInputSValue : InputSValue
	{
		public OptExprWrapper e;
		
		public DInputSValue(string src)
			: this(OptExprWrapper.FromExpr(Expr.FromString(src), OptExprBase.AsStrExpr)) { }
		public DInputSValue(OptExprWrapper e) { this.e = e; }
		
		// A literal main folds into the S form
		InputSValue Simplify(OptExprWrapper ne)
		{
			if (ne.GetMain() is IOptLiteralExpr) return new SInputSValue(StmBase.ObjToStr(ne.GetMain().GetRes()));
			return ne.IsSame(e) ? this : new DInputSValue(ne);
		}
		
		public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn) => Simplify(e.Optimize(nvn, svn));
		public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => Simplify(e.FinalOptimize(nvn, svn, ovn));
		public override InputSValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			var ne = e.ReplaceVar(vname, oe, envn, esvn, eovn);
			return ne.IsSame(e) ? this : new DInputSValue(ne);
		}
		public override bool IsSame(InputSValue v) => v is DInputSValue d && e.IsSame(d.e);
		public override IEnumerable<OptExprWrapper> GetAllExprs() => new[] { e };
		public override Action<ExecutingContext> GetCalc() => ec => res = StmBase.ObjToStr(e.Calc(ec.nvs, ec.svs));
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)2);
			e.Save(bw);
		}
		public override string ToString() => e.ToString();
	}
}
