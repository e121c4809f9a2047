using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExprParser;

namespace StmParser
{
	/// \~english
	/// <summary>Assignment <c>vname=expr</c>.</summary>
	public sealed class ExprStm : OperStmBase
	{
		public string vname;
		public OptExprWrapper e;
		
		internal void Calc(ExecutingContext ec) => ec.SetVar(vname, e.Calc(ec.nvs, ec.svs));
		
		public ExprStm(string vname, OptExprWrapper e, StmBlock bl, Script scr)
		{
			this.vname = vname;
			this.e = e;
			this.bl = bl;
			this.scr = scr;
		}
		
		internal ExprStm() { }
		
		public override bool IsSame(StmBase stm) => stm is ExprStm p && p.vname == vname && e.IsSame(p.e);
		
		/// Records the kind of vname after this statement; this when ne is the same expression
		StmBase Simplify(OptExprWrapper ne, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			var m = ne.GetMain();
			nvn.Remove(vname);
			svn.Remove(vname);
			ovn?.Remove(vname);
			if (m is OptNullLiteralExpr) { } // the variable ceases to exist
			else if (m is OptNExprBase) nvn.Add(vname);
			else if (m is OptSExprBase) svn.Add(vname);
			else ovn?.Add(vname);
			return ne.IsSame(e) ? this : new ExprStm(vname, ne, bl, scr);
		}
		
		public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
			=> Simplify(e.Optimize(nvn, svn), nvn, svn, null);
		
		public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> Simplify(e.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
		
		/// Replaces inside the expression only, never the target name
		public override StmBase ReplaceVar(string vn, OptExprBase oe, string[] envn = null, string[] esvn = null, string[] eovn = null)
		{
			var ne = e.ReplaceVar(vn, oe, envn, esvn, eovn);
			return ne.IsSame(e) ? this : new ExprStm(vname, ne, bl, scr);
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs() => new[] { e };
		
		public override bool DoesRewriteVar(string vn) => vn == vname;
		
		public override void CheckSngDef() => scr.CheckCanOverride(vname, bl.fname);
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_EXPR);
			bw.Write((byte)1);
			bw.Write(vname);
			e.Save(bw);
		}
		
		public static ExprStm Load(BinaryReader br) => new ExprStm { vname = br.ReadString(), e = OptExprWrapper.Load(br) };
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			yield return Calc;
		}
		
		public override string ToString()
		{
			var sb = new StringBuilder(vname + "=" + e.ToString());
			AddVarTypesComments(sb, GetAllExprs());
			return sb.ToString();
		}
	}
}
