using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExprParser
{
	/// An expression with its own variables: var nodes of Main read the value arrays, their names are the name arrays.
	public abstract class OptExprWrapper
	{
		// exactly the names used in Main, in first-occurrence order
		public string[] n_vars_names = new string[0], s_vars_names = new string[0], o_vars_names = new string[0];
		internal double[] n_vals = new double[0];
		internal string[] s_vals = new string[0];
		internal object[] o_vals = new object[0];
		
		public abstract OptExprBase GetMain();
		public abstract void SetMain(OptExprBase Main);
		protected internal abstract OptExprWrapper GetNewInst();
		public abstract object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars);
		
		/// fills the value arrays and runs the calculation of Main
		protected internal void StartCalc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
		{
			for (var i = 0; i < n_vals.Length; i++) n_vals[i] = n_vars[n_vars_names[i]];
			for (var i = 0; i < s_vals.Length; i++) s_vals[i] = s_vars[s_vars_names[i]];
			for (var i = 0; i < o_vals.Length; i++)
			{
				var nm = o_vars_names[i];
				o_vals[i] = n_vars.TryGetValue(nm, out var d) ? d : s_vars.TryGetValue(nm, out var s) ? s : null;
			}
			foreach (var act in GetMain().GetCalc()) act();
		}
		
		static void CollectVars(OptExprBase t, List<string> res)
		{
			if (t is UnOptVarExpr v) { if (!res.Contains(v.name)) res.Add(v.name); }
			else t.ExecuteOnEverySubExpr(a => CollectVars(a, res));
		}
		
		void Bind(OptExprBase t, string[] nn, string[] ns, string[] no)
		{
			n_vars_names = nn; s_vars_names = ns; o_vars_names = no;
			SetMain(t);
			t.SetWrapper(this);
		}
		
		/// every var is O until Optimize knows better
		public static OptExprWrapper FromExpr(Expr e, Func<OptExprBase, OptExprBase> conv)
		{
			var t = e.Root;
			if (conv != null) t = conv(t);
			var names = new List<string>();
			CollectVars(t, names);
			var no = names.ToArray();
			var ov = new object[no.Length];
			t = (OptExprBase)t.FixVarExprs(new double[0], new string[0], ov, new string[0], new string[0], no);
			OptExprWrapper w = t is OptNExprBase ? new OptNExprWrapper() : t is OptSExprBase ? new OptSExprWrapper() : (OptExprWrapper)new OptOExprWrapper();
			w.o_vals = ov;
			w.Bind(t, new string[0], new string[0], no);
			return w;
		}
		
		// kind: 1 N, 2 S, 3 O, 0 absent (FinalFixVarExprs makes it null)
		OptExprWrapper Rebind(Func<string, int> kind, bool final, bool opt, Func<OptExprBase, OptExprBase> repl = null)
		{
			var res = GetNewInst(); // deep copy: the result shares no node with this
			var t = (OptExprBase)res.GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
			if (repl != null) t = repl(t).Copy(); // Copy: no node shared between the occurrences of vn
			var names = new List<string>();
			CollectVars(t, names);
			var nn = names.Where(a => kind(a) == 1).ToArray();
			var ns = names.Where(a => kind(a) == 2).ToArray();
			var no = names.Where(a => kind(a) == 3).ToArray();
			res.n_vals = new double[nn.Length]; res.s_vals = new string[ns.Length]; res.o_vals = new object[no.Length];
			t = (OptExprBase)(final ? t.FinalFixVarExprs(res.n_vals, res.s_vals, res.o_vals, nn, ns, no)
				: t.FixVarExprs(res.n_vals, res.s_vals, res.o_vals, nn, ns, no));
			if (opt) t = (OptExprBase)t.Optimize(nn, ns, no);
			res.Bind(t, nn, ns, no);
			return res;
		}
		
		/// nvn/svn: names known to be num/str here; any other name stays O
		public OptExprWrapper Optimize(HashSet<string> nvn, HashSet<string> svn)
			=> Rebind(a => nvn != null && nvn.Contains(a) ? 1 : svn != null && svn.Contains(a) ? 2 : 3, false, true);
		
		/// as Optimize, but a name outside nvn/svn/ovn is absent (null)
		public OptExprWrapper FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> Rebind(a => nvn != null && nvn.Contains(a) ? 1 : svn != null && svn.Contains(a) ? 2 : ovn == null || ovn.Contains(a) ? 3 : 0, true, true);
		
		/// envn/esvn/eovn: the name arrays of the var nodes in oe; this when vn is not used
		public OptExprWrapper ReplaceVar(string vn, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			if (!n_vars_names.Contains(vn) && !s_vars_names.Contains(vn) && !o_vars_names.Contains(vn)) return this;
			var e = (OptExprBase)oe.Copy().UnFixVarExprs(envn ?? new string[0], esvn ?? new string[0], eovn ?? new string[0]);
			var on = n_vars_names; var os = s_vars_names;
			return Rebind(a => on.Contains(a) || envn != null && envn.Contains(a) ? 1 : os.Contains(a) || esvn != null && esvn.Contains(a) ? 2 : 3,
				false, false, t => (OptExprBase)t.ReplaceVar(vn, e));
		}
		
		public bool IsSame(OptExprWrapper o)
			=> o != null && o.GetType() == GetType()
			&& n_vars_names.SequenceEqual(o.n_vars_names) && s_vars_names.SequenceEqual(o.s_vars_names) && o_vars_names.SequenceEqual(o.o_vars_names)
			&& GetMain().IsSame(o.GetMain());
		
		// byte kind (wrapper class 1 N/2 S/3 O), the three name lists, Main
		public void Save(BinaryWriter bw)
		{
			bw.Write((byte)(this is OptNExprWrapper ? 1 : this is OptSExprWrapper ? 2 : 3));
			foreach (var l in new[] { n_vars_names, s_vars_names, o_vars_names })
			{
				bw.Write(l.Length);
				foreach (var a in l) bw.Write(a);
			}
			GetMain().Save(bw);
		}
		
		public static OptExprWrapper Load(BinaryReader br)
		{
			var kind = br.ReadByte();
			OptExprWrapper w = kind == 1 ? new OptNExprWrapper() : kind == 2 ? new OptSExprWrapper() : kind == 3 ? (OptExprWrapper)new OptOExprWrapper()
				: throw new InvalidDataException($"Unknown expression kind {kind}");
			var l = new string[3][];
			for (var i = 0; i < 3; i++)
			{
				l[i] = new string[br.ReadInt32()];
				for (var j = 0; j < l[i].Length; j++) l[i][j] = br.ReadString();
			}
			w.n_vals = new double[l[0].Length]; w.s_vals = new string[l[1].Length]; w.o_vals = new object[l[2].Length];
			w.Bind(OptExprBase.Load(br, w.n_vals, w.s_vals, w.o_vals), l[0], l[1], l[2]);
			return w;
		}
		
		public override string ToString() => GetMain().ToString(n_vars_names, s_vars_names, o_vars_names);
	}
}
