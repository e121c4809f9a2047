using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
	/// sum of operands whose kind is unknown: a left fold that adds two values (null counts as 0)
	/// and concatenates when one of them is a string
	public sealed class OptOSumExpr : OptOExprBase
	{
		public List<OptExprBase> Positive = new List<OptExprBase>();
		
		public OptOSumExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
		{
			for (var i = br.ReadInt32(); i > 0; i--) Positive.Add(OptExprBase.Load(br, nv, sv, ov));
			if (br.ReadInt32() != 0) throw new InvalidDataException("A sum of any kind has no negative operands");
		}
		
		public OptOSumExpr(List<OptExprBase> Positive)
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
			return need_copy ? new OptOSumExpr(p) : this;
		}
		
		public override OptExprBase Copy() => new OptOSumExpr(Positive.ConvertAll(a => a.Copy()));
		
		#region consts
		
		public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
			=> ((OptOSumExpr)TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn))).Fold();
		
		/// becomes a num sum when all operands are num, a str sum from the first str operand on, a literal when all are literals
		internal OptExprBase Fold()
		{
			var k = Positive.FindIndex(a => a is OptSExprBase);
			if (k >= 0)
			{
				// the fold up to the first str operand stays a (num or any) sum
				var l = k <= 1 ? Positive.ToList() : new[] { new OptOSumExpr(Positive.GetRange(0, k)).Fold() }.Concat(Positive.Skip(k)).ToList();
				return new OptSSumExpr(l).Fold();
			}
			if (Positive.All(a => a is OptNExprBase))
				return new OptNSumExpr(Positive.ConvertAll(a => (OptNExprBase)a), new List<OptNExprBase>()).Fold();
			if (Positive.All(a => a is IOptLiteralExpr))
			{
				Calc();
				return res is string s ? new OptSLiteralExpr(s) : (OptExprBase)new OptNLiteralExpr((double)res);
			}
			return this;
		}
		
		public override bool IsSame(IOptExpr oe)
			=> oe is OptOSumExpr b && b.Positive.Count == Positive.Count && b.Positive.Zip(Positive, (x, y) => x.IsSame(y)).All(a => a);
		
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
			var r = Positive[0].GetRes();
			for (var i = 1; i < Positive.Count; i++)
			{
				var b = Positive[i].GetRes();
				if (r is string || b is string) r = StmParser.StmBase.ObjToStr(r) + StmParser.StmBase.ObjToStr(b);
				else r = OptExprBase.ObjToNumUnsafe(r) + OptExprBase.ObjToNumUnsafe(b);
			}
			res = r;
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
