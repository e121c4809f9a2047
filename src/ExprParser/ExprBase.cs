using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExprParser_implementation______;

namespace ExprParser
{
	// first byte of a saved node; the two enums share one dispatcher, so their values do not overlap
	public enum OptExprOp : byte { Lit = 1, NVar = 2, Func = 3 }
	public enum ExprType : byte { PowExpr = 16, SumExpr = 17, MltExpr = 18 }
	public enum ArithOp { Plus, Minus, Mult, Div, Pow }
	
	public class ExprContextArea { }
	
	public interface IOptExpr
	{
		IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn);
	}
	public interface IOptFuncExpr : IOptExpr { }
	public interface IOptPowExpr : IOptExpr
	{
		IEnumerable<OptExprBase> GetPositive();
	}
	public interface IOptLiteralExpr { }
	public interface IOptVarExpr { }
	
	public abstract class OptExprBase : IOptExpr
	{
		public OptExprWrapper wrapper;
		public void SetWrapper(OptExprWrapper w) { wrapper = w; }
		
		public abstract object GetRes();
		public abstract Type GetResType();
		/// N=1, S=2, O=3
		public abstract byte ExprNumType { get; }
		/// deep copy (var nodes keep their source arrays)
		public abstract OptExprBase Copy();
		/// structural; var nodes compare only ids
		public abstract bool IsSame(IOptExpr oe);
		public abstract string ToString(string[] nvn, string[] svn, string[] ovn);
		
		public virtual IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
			=> TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn));
		public IOptExpr Optimize(OptExprWrapper w)
			=> Optimize(w.n_vars_names, w.s_vars_names, w.o_vars_names);
		
		/// applies f to the direct children; this when none changed, else a new node
		protected internal virtual IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f) => this;
		protected internal void ExecuteOnEverySubExpr(Action<OptExprBase> a)
			=> TransformAllSubExprs(x => { a((OptExprBase)x); return x; });
		
		public virtual IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
			=> TransformAllSubExprs(a => ((OptExprBase)a).FixVarExprs(sn, ss, so, nn, ns, no));
		public virtual IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
			=> TransformAllSubExprs(a => ((OptExprBase)a).FinalFixVarExprs(sn, ss, so, nn, ns, no));
		public virtual IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
			=> TransformAllSubExprs(a => ((OptExprBase)a).UnFixVarExprs(nn, ns, no));
		public virtual IOptExpr ReplaceVar(string vn, OptExprBase oe)
			=> TransformAllSubExprs(a => ((OptExprBase)a).ReplaceVar(vn, oe));
		
		public virtual void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn,
		bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
		{
			if (this is OptNExprBase && !CB_N || this is OptSExprBase && !CB_S) throw new ConflictingExprTypesException(null, null);
			// children of an N node are N, others may be anything
			ExecuteOnEverySubExpr(a => a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, !(this is OptNExprBase), NumChecks, StrChecks));
		}
		
		public virtual void ClampLists() { }
		
		/// actions in post-order: operands first, then the node itself
		public virtual IEnumerable<Action> GetCalc() { yield break; }
		
		public virtual void Save(BinaryWriter bw)
		{
			throw new InvalidOperationException("An unfixed variable can not be saved");
		}
		
		public static OptExprBase Load(BinaryReader br, double[] nv, string[] sv, object[] ov)
		{
			var tag = br.ReadByte();
			var sub = br.ReadByte();
			switch (tag)
			{
				case (byte)OptExprOp.Lit:
					if (sub == 1) return new OptNLiteralExpr(br.ReadDouble());
					if (sub == 2) return new OptSLiteralExpr(br.ReadString());
					if (sub == 3) return new OptNullLiteralExpr();
					break;
				case (byte)OptExprOp.NVar:
					if (sub == 1) return new OptNVarExpr(br, nv);
					if (sub == 2) return new OptSVarExpr(br, sv);
					if (sub == 3) return new OptOVarExpr(br, ov);
					break;
				case (byte)OptExprOp.Func:
					switch (sub)
					{
						case 1: return new OptFunc_Length(br, nv, sv, ov);
						case 2: return new OptFunc_Num(br, nv, sv, ov);
						case 3: return new OptFunc_KeyCode(br, nv, sv, ov);
						case 4: return new OptFunc_DeflyNum(br, nv, sv, ov);
						case 5: return new OptFunc_Str(br, nv, sv, ov);
						case 7: return new OptFunc_Floor(br, nv, sv, ov);
						case 8: return new OptFunc_Round(br, nv, sv, ov);
						case 9: return new OptFunc_Ceil(br, nv, sv, ov);
					}
					break;
				case (byte)ExprType.PowExpr:
					if (sub == 1) return new OptNPowExpr(br, nv, sv, ov);
					break;
				case (byte)ExprType.SumExpr:
					if (sub == 1) return new OptNSumExpr(br, nv, sv, ov);
					if (sub == 2) return new OptSSumExpr(br, nv, sv, ov);
					if (sub == 3) return new OptOSumExpr(br, nv, sv, ov);
					break;
				case (byte)ExprType.MltExpr:
					if (sub == 1) return new OptNMltExpr(br, nv, sv, ov);
					break;
			}
			throw new InvalidDataException($"Unknown expression node {tag}:{sub}");
		}
		
		/// N input as is; anything else through DeflyNum (whose CheckParams fires ifnot for S input)
		public static OptNExprBase AsDefinitelyNumExpr(OptExprBase a, Action ifnot)
			=> a is OptNExprBase n ? n : new OptFunc_DeflyNum(new[] { a }, ifnot);
		/// total conversion to S
		public static OptSExprBase AsStrExpr(OptExprBase a)
			=> a is OptSExprBase s ? s : new OptFunc_Str(new[] { a });
		/// no check: only for values that are not strings
		public static double ObjToNumUnsafe(object a) => a == null ? 0 : (double)a;
	}
	
	public abstract class OptNExprBase : OptExprBase
	{
		public double res;
		public override object GetRes() => res;
		public override Type GetResType() => typeof(double);
		public override byte ExprNumType => 1;
	}
	public abstract class OptSExprBase : OptExprBase
	{
		public string res;
		public override object GetRes() => res;
		public override Type GetResType() => typeof(string);
		public override byte ExprNumType => 2;
	}
	public abstract class OptOExprBase : OptExprBase
	{
		public object res;
		public override object GetRes() => res;
		public override Type GetResType() => typeof(object);
		public override byte ExprNumType => 3;
	}
	
	public sealed class OptNLiteralExpr : OptNExprBase, IOptLiteralExpr
	{
		public OptNLiteralExpr(double res) { this.res = res; }
		public override OptExprBase Copy() => new OptNLiteralExpr(res);
		// Equals: NaN is the same as NaN
		public override bool IsSame(IOptExpr oe) => oe is OptNLiteralExpr b && b.res.Equals(res);
		// a negative number prints like unary minus, so (-2)^2 does not read as -(2^2)
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
			=> res < 0 ? "(" + res.ToString(CultureInfo.InvariantCulture) + ")" : res.ToString(CultureInfo.InvariantCulture);
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)OptExprOp.Lit); bw.Write(ExprNumType); bw.Write(res);
		}
	}
	public sealed class OptSLiteralExpr : OptSExprBase, IOptLiteralExpr
	{
		public OptSLiteralExpr(string res) { this.res = res; }
		public override OptExprBase Copy() => new OptSLiteralExpr(res);
		public override bool IsSame(IOptExpr oe) => oe is OptSLiteralExpr b && b.res == res;
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
			=> "\"" + ExprParser_implementation______.ExprParser_implementation______.EscapeStrSyms(res) + "\"";
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)OptExprOp.Lit); bw.Write(ExprNumType); bw.Write(res ?? "");
		}
	}
	public sealed class OptNullLiteralExpr : OptOExprBase, IOptLiteralExpr
	{
		public override OptExprBase Copy() => new OptNullLiteralExpr();
		public override bool IsSame(IOptExpr oe) => oe is OptNullLiteralExpr;
		public override string ToString(string[] nvn, string[] svn, string[] ovn) => "null";
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)OptExprOp.Lit); bw.Write(ExprNumType);
		}
	}
}
