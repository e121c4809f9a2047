using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
    public sealed class OptNPowExpr : OptNExprBase, IOptPowExpr
    {
        public List<OptNExprBase> Positive = new List<OptNExprBase>();

        public OptNPowExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            var count = br.ReadInt32();
            for (var i = 1; i <= count; i++)
                Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        protected internal OptNPowExpr() { }

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var need_copy = false;
            var new_Positive = Positive.ConvertAll(a =>
            {
                var res = f(a) as OptNExprBase;
                if (a != res) need_copy = true;
                return res;
            });
            if (!need_copy)
                return this;
            else
            {
                var res = new OptNPowExpr();
                res.Positive = new_Positive;
                return res;
            }
        }

        public OptNPowExpr(List<OptNExprBase> Positive)
        {
            this.Positive = Positive;
        }

        protected internal OptNExprBase CopyPositiveItem(OptNExprBase a)
        {
            return (OptNExprBase)a.Copy();
        }

        public override OptExprBase Copy()
        {
            return new OptNPowExpr(Positive.ConvertAll(CopyPositiveItem));
        }

        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive;
        }

        #region consts

        protected internal bool IsLiteralPositiveItem(OptNExprBase a)
        {
            return a is IOptLiteralExpr;
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            var new_br_self = TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn)) as OptNPowExpr;

            // Проверка на <1>**<1>**<1>
            OptNPowExpr new_self;
            if (new_br_self.Positive[0] is IOptPowExpr npe)
            {
                new_self = new OptNPowExpr();
                foreach (var a in npe.GetPositive())
                    new_self.Positive.Add(OptExprBase.AsDefinitelyNumExpr(a, null).Optimize(nvn, svn, ovn) as OptNExprBase);
                new_self.Positive.AddRange(new_br_self.Positive.Skip(1));
            }
            else
                new_self = new_br_self;

            if (new_self.Positive.Count == 1)
                return new_self.Positive[0];
            else
            {
                var konsts_count = new_self.Positive.Count(a => a is IOptLiteralExpr);

                if (konsts_count == new_self.Positive.Count)
                {
                    var res = new_self.Positive[0].res;
                    foreach (var a in new_self.Positive.Skip(1))
                        res = Math.Pow(res, a.res);
                    return new OptNLiteralExpr(res);
                }
                else if (konsts_count >= 2)
                {
                    if (new_self.Positive[0] is OptNLiteralExpr k)
                    {
                        var res = new OptNPowExpr();
                        res.Positive.Add(k = new OptNLiteralExpr(k.res));
                        foreach (var a in new_self.Positive.Skip(1))
                            if (a is IOptLiteralExpr)
                                k.res = Math.Pow(k.res, a.res);
                            else
                                res.Positive.Add(a);
                        return res;
                    }
                    else
                    {
                        var res = new OptNPowExpr();
                        var kres = 1.0;
                        res.Positive.Add(new_self.Positive[0]);
                        foreach (var a in new_self.Positive.Skip(1))
                            if ((a is IOptLiteralExpr) && !double.IsInfinity(a.res)) kres *= a.res;
                            else
                                res.Positive.Add(a);
                        if (kres != 1) res.Positive.Add(new OptNLiteralExpr(kres));
                        if (res.Positive.Count == 1)
                            return res.Positive[0];
                        else
                            return res;
                    }
                }
                else
                    return new_self;
            }
        }

        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            foreach (var a in Positive) a.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            if (!CB_N) throw new ConflictingExprTypesException(null, null);
            ExecuteOnEverySubExpr(a => a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false, NumChecks, StrChecks));
        }

        protected internal bool IsSamePositivePair(Tuple<OptNExprBase, OptNExprBase> a)
        {
            return a.Item1.IsSame(a.Item2);
        }

        public override bool IsSame(IOptExpr oe)
        {
            var opw = oe as OptNPowExpr;
            if (opw == null) return false;
            if (opw.Positive.Count != this.Positive.Count) return false;

            return opw.Positive.Zip(this.Positive, (x, y) => Tuple.Create(x, y)).All(IsSamePositivePair);
        }

        #endregion consts

        #region calc

        public override IEnumerable<Action> GetCalc()
        {
            var calc = Positive.SelectMany(a => a.GetCalc());
            foreach (var act in calc)
                yield return act;
            yield return this.Calc;
        }

        #endregion calc

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)ExprType.PowExpr);
            bw.Write(ExprNumType);

            bw.Write(Positive.Count);
            foreach (var a in Positive) a.Save(bw);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append("(");

            sb.Append(Positive[0].ToString(nvn, svn, ovn));

            for (var i = 1; i <= Positive.Count - 1; i++)
            {
                sb.Append("^");
                sb.Append(Positive[i].ToString(nvn, svn, ovn));
            }

            sb.Append(")");

            return sb.ToString();
        }

        public new void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }

        internal void Calc()
        {
            res = Positive[0].res;
            for (var i = 1; i <= Positive.Count - 1; i++)
                res = Math.Pow(res, Positive[i].res);
        }
    }
}
