using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
	/// num product: Positive[0]*Positive[1]*.../Negative[0]/... ; (1/a) when Positive is empty
	public sealed class OptNMltExpr : OptNExprBase
	{
		public List<OptNExprBase> Positive = new List<OptNExprBase>();
		public List<OptNExprBase> Negative = new List<OptNExprBase>();
		
		public OptNMltExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
		{
			for (var i = br.ReadInt32(); i > 0; i--) Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
			for (var i = br.ReadInt32(); i > 0; i--) Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
		}
		
		public OptNMltExpr(List<OptNExprBase> Positive, List<OptNExprBase> Negative)
		{
			this.Positive = Positive;
			this.Negative = Negative;
		}
		
		protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
		{
			var need_copy = false;
			Func<OptNExprBase, OptNExprBase> g = a =>
			{
				var res = f(a) as OptNExprBase;
				if (a != res) need_copy = true;
				return res;
			};
			var p = Positive.ConvertAll(a => g(a));
			var n = Negative.ConvertAll(a => g(a));
			return need_copy ? new OptNMltExpr(p, n) : this;
		}
		
		public override OptExprBase Copy()
			=> new OptNMltExpr(Positive.ConvertAll(a => (OptNExprBase)a.Copy()), Negative.ConvertAll(a => (OptNExprBase)a.Copy()));
		
		#region consts
		
		public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
			=> ((OptNMltExpr)TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn))).Fold();
		
		/// folds literals without touching the operands; the result computes exactly as Calc
		internal OptNExprBase Fold()
		{
			if (Positive.Concat(Negative).All(a => a is IOptLiteralExpr))
			{
				Calc();
				return new OptNLiteralExpr(res);
			}
			// Calc multiplies Positive from the left, so a leading literal run folds exactly
			var j = Positive.TakeWhile(a => a is IOptLiteralExpr).Count();
			var r = this;
			if (j >= 2)
			{
				var k = new OptNMltExpr(Positive.GetRange(0, j), new List<OptNExprBase>());
				k.Calc();
				r = new OptNMltExpr(new List<OptNExprBase> { new OptNLiteralExpr(k.res) }.Concat(Positive.Skip(j)).ToList(), Negative.ToList());
			}
			return r.Positive.Count == 1 && r.Negative.Count == 0 ? r.Positive[0] : r;
		}
		
		public override bool IsSame(IOptExpr oe)
			=> oe is OptNMltExpr b && b.Positive.Count == Positive.Count && b.Negative.Count == Negative.Count
			&& b.Positive.Zip(Positive, (x, y) => x.IsSame(y)).All(a => a) && b.Negative.Zip(Negative, (x, y) => x.IsSame(y)).All(a => a);
		
		#endregion consts
		
		#region calc
		
		public override IEnumerable<Action> GetCalc()
		{
			foreach (var a in Positive.Concat(Negative))
				foreach (var act in a.GetCalc())
					yield return act;
			yield return Calc;
		}
		
		internal void Calc()
		{
			res = Positive.Count > 0 ? Positive[0].res : 1;
			for (var j = 1; j < Positive.Count; j++) res *= Positive[j].res;
			foreach (var a in Negative) res /= a.res;
		}
		
		#endregion calc
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)ExprType.MltExpr);
			bw.Write(ExprNumType);
			bw.Write(Positive.Count);
			foreach (var a in Positive) a.Save(bw);
			bw.Write(Negative.Count);
			foreach (var a in Negative) a.Save(bw);
		}
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
		{
			var sb = new StringBuilder("(");
			sb.Append(Positive.Count > 0 ? string.Join("*", Positive.Select(a => a.ToString(nvn, svn, ovn))) : "1");
			foreach (var a in Negative) sb.Append("/").Append(a.ToString(nvn, svn, ovn));
			return sb.Append(")").ToString();
		}
	}
}
