using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
	/// str sum: concatenation of the operands (any kind, written as StmBase.ObjToStr does)
	public sealed class OptSSumExpr : OptSExprBase
	{
		public List<OptExprBase> Positive = new List<OptExprBase>();
		
		public OptSSumExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
		{
			for (var i = br.ReadInt32(); i > 0; i--) Positive.Add(OptExprBase.Load(br, nv, sv, ov));
			if (br.ReadInt32() != 0) throw new InvalidDataException("A str sum has no negative operands");
		}
		
		public OptSSumExpr(List<OptExprBase> Positive)
		{
			this.Positive = Positive;
		}
		
		protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
		{
			var need_copy = false;
			var p = Positive.ConvertAll(a =>
			{
				var res = f(a) as OptExprBase;
				if (a != res) need_copy = true;
				return res;
			});
			return need_copy ? new OptSSumExpr(p) : this;
		}
		
		public override OptExprBase Copy() => new OptSSumExpr(Positive.ConvertAll(a => a.Copy()));
		
		#region consts
		
		public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
			=> ((OptSSumExpr)TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn))).Fold();
		
		/// flattens inner str sums and joins neighbouring literals (concatenation is associative)
		internal OptSExprBase Fold()
		{
			var l = new List<OptExprBase>();
			foreach (var a in Positive.SelectMany(a => a is OptSSumExpr s ? s.Positive : new List<OptExprBase> { a }))
				if (a is IOptLiteralExpr && l.Count > 0 && l[l.Count - 1] is IOptLiteralExpr)
					l[l.Count - 1] = new OptSLiteralExpr(StmParser.StmBase.ObjToStr(l[l.Count - 1].GetRes()) + StmParser.StmBase.ObjToStr(a.GetRes()));
				else l.Add(a);
			if (l.Count == 1) return OptExprBase.AsStrExpr(l[0]);
			return l.Count == Positive.Count && l.Zip(Positive, (x, y) => x == y).All(a => a) ? this : new OptSSumExpr(l);
		}
		
		public override bool IsSame(IOptExpr oe)
			=> oe is OptSSumExpr b && b.Positive.Count == Positive.Count && b.Positive.Zip(Positive, (x, y) => x.IsSame(y)).All(a => a);
		
		#endregion consts
		
		#region calc
		
		public override IEnumerable<Action> GetCalc()
		{
			foreach (var a in Positive)
				foreach (var act in a.GetCalc())
					yield return act;
			yield return Calc;
		}
		
		internal void Calc()
		{
			var sb = new StringBuilder();
			foreach (var a in Positive) sb.Append(StmParser.StmBase.ObjToStr(a.GetRes()));
			res = sb.ToString();
		}
		
		#endregion calc
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)ExprType.SumExpr);
			bw.Write(ExprNumType);
			bw.Write(Positive.Count);
			foreach (var a in Positive) a.Save(bw);
			bw.Write(0);
		}
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
			=> "(" + string.Join("+", Positive.Select(a => a.ToString(nvn, svn, ovn))) + ")";
	}
}
