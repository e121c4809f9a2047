using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
    public abstract class OptNFuncExpr : OptNExprBase, IOptFuncExpr
    {
        public string name = "";
        public OptExprBase[] par;

        #region Common

        public OptNFuncExpr(BinaryReader br, string name, double[] nv, string[] sv, object[] ov)
        {
            this.name = name;
            par = new OptExprBase[br.ReadInt32()];
            for (var i = 0; i <= par.Length - 1; i++)
                par[i] = OptExprBase.Load(br, nv, sv, ov);
        }

        protected internal OptNFuncExpr() { }

        protected internal void CheckParamsBase()
        {
            var tps = GetTps();
            if (par.Length != tps.Length)
                throw new InvalidFuncParamCountException(this, name, tps.Length, par.Length);

            for (var i = 0; i <= tps.Length - 1; i++)
                if ((par[i].GetResType() != tps[i]) && (par[i].GetResType() != typeof(object)))
                    throw new InvalidFuncParamTypesException(this, name, i, tps[i], par[i].GetResType());
        }

        public abstract IOptFuncExpr GetNewInst(OptExprBase[] par);

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var need_copy = false;
            var new_par = Array.ConvertAll(par, a =>
            {
                var res = f(a) as OptExprBase;
                if (a != res) need_copy = true;
                return res;
            });
            if (!need_copy)
                return this;
            else
                return GetNewInst(new_par);
        }

        protected internal OptExprBase CopyParam(OptExprBase a)
        {
            return a.Copy();
        }

        public override OptExprBase Copy()
        {
            return (OptExprBase)GetNewInst(Array.ConvertAll(par, a => a.Copy()));
        }

        #endregion Common

        #region consts

        protected internal bool IsLiteralParam(OptExprBase a)
        {
            return a is IOptLiteralExpr;
        }

        public abstract Type[] GetTps();
        public abstract void CheckParams();

        public override IEnumerable<Action> GetCalc()
        {
            return par.SelectMany(a => a.GetCalc());
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            var new_self = TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn)) as OptNFuncExpr;

            CheckParams();

            if (new_self.par.All(a => a is IOptLiteralExpr))
            {
                foreach (var act in new_self.GetCalc())
                    act();
                return new OptNLiteralExpr(new_self.res);
            }
            else
                return new_self;
        }

        public override void ClampLists()
        {
            foreach (var a in par) a.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            if (!CB_N) throw new ConflictingExprTypesException(null, null);

            var tps = GetTps();
            for (var i = 0; i <= tps.Length - 1; i++)
                par[i].DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, tps[i] != typeof(string), tps[i] != typeof(double), NumChecks, StrChecks);
        }

        protected internal bool IsSameParamPair(Tuple<OptExprBase, OptExprBase> a)
        {
            return a.Item1.IsSame(a.Item2);
        }

        public override bool IsSame(IOptExpr oe)
        {
            var opw = oe as OptNFuncExpr;
            if (opw == null || opw.name != name) return false;
            if (opw.par.Length != this.par.Length) return false;

            return opw.par.Zip(this.par, (x, y) => Tuple.Create(x, y)).All(IsSameParamPair);
        }

        #endregion consts

        public override void Save(BinaryWriter bw)
        {
            bw.Write(par.Length);
            foreach (var a in par) a.Save(bw);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append(name);
            sb.Append("(");

            sb.Append(par[0].ToString(nvn, svn, ovn));

            for (var i = 1; i <= par.Length - 1; i++)
            {
                sb.Append(",");
                sb.Append(par[i].ToString(nvn, svn, ovn));
            }

            sb.Append(")");

            return sb.ToString();
        }

        public new void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }
    }
}
