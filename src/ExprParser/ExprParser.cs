/*
 * Represents variable references inside optimized expression trees and the typed wrappers that
 * evaluate a tree. A variable starts as UnOptVarExpr, holding only a name. DeduseVarsTypes sorts
 * that name among numeric, string and object name sets. FixVarExprs or FinalFixVarExprs then swaps
 * it for a typed node that holds a value array and an index into it, and UnFixVarExprs on a typed
 * node goes back to a named node. The wrappers own a root expression, run evaluation through the
 * base StartCalc and read the root's result afterwards; GetNewInst copies the tree and binds the
 * copy to the new wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ExprParser
{
	/// <summary>
	/// Unresolved variable that carries only a name until type deduction and fixing replace it with
	/// a typed node.
	/// </summary>
	public sealed class UnOptVarExpr: OptOExprBase, IOptVarExpr
	{
		public string name;
		public void EnsureName()
		{
			// Turns a null name into an empty string, so Contains and equality checks always
			// compare strings.
			if(string.IsNullOrEmpty(name))name="";
		}
		public UnOptVarExpr(string name)
		{
			EnsureName();
			this.name=name;
		}
		protected internal UnOptVarExpr()
		{
			EnsureName();
		}
		public override OptExprBase Copy()
		{
			return new UnOptVarExpr(name);
		}
		/// <summary>
		/// Looks the name up in the numeric names nn first, then in the string names ns; a name
		/// found in neither becomes an object variable indexed through no. The new node gets the
		/// given value array itself, so it reads that array's current slot each time it is
		/// evaluated.
		/// </summary>
		public override IOptExpr FixVarExprs(double[] sn,string[] ss,object[] so,string[] nn,string[] ns,string[] no)
		{
			if(nn.Contains(name))return new OptNVarExpr{source=sn,id=PABCSystem_implementation______.PABCSystem_implementation______.IndexOf(nn,name)};
			if(ns.Contains(name))return new OptSVarExpr{source=ss,id=PABCSystem_implementation______.PABCSystem_implementation______.IndexOf(ns,name)};
			return new OptOVarExpr{source=so,id=PABCSystem_implementation______.PABCSystem_implementation______.IndexOf(no,name)};
		}
		/// <summary>
		/// Same lookup order as FixVarExprs, but a name absent from all three name lists becomes a
		/// null literal instead of an object variable.
		/// </summary>
		public override IOptExpr FinalFixVarExprs(double[] sn,string[] ss,object[] so,string[] nn,string[] ns,string[] no)
		{
			if(nn.Contains(name))return new OptNVarExpr{source=sn,id=PABCSystem_implementation______.PABCSystem_implementation______.IndexOf(nn,name)};
			if(ns.Contains(name))return new OptSVarExpr{source=ss,id=PABCSystem_implementation______.PABCSystem_implementation______.IndexOf(ns,name)};
			if(no.Contains(name))return new OptOVarExpr{source=so,id=PABCSystem_implementation______.PABCSystem_implementation______.IndexOf(no,name)};
			return new OptNullLiteralExpr();
		}
		public override IOptExpr ReplaceVar(string vn,OptExprBase oe)
		{
			// On a match the replacement node itself is returned, not a copy; any other name
			// leaves this node in place.
			return vn==name?oe
			:this;
		}
		/// <summary>
		/// Settles this variable's type from three groups of numeric, string and object name sets,
		/// with CB_N and CB_S saying whether a number or a string is accepted here. A name becomes
		/// typed by moving from an object set into the matching numeric or string set.
		/// </summary>
		public override void DeduseVarsTypes(HashSet<string> anvn,HashSet<string> asvn,HashSet<string> aovn,HashSet<string> gnvn,HashSet<string> gsvn,HashSet<string> govn,HashSet<string> lnvn,HashSet<string> lsvn,HashSet<string> lovn,
		bool CB_N,bool CB_S,Dictionary<string,ExprContextArea> NumChecks,Dictionary<string,ExprContextArea> StrChecks)
		{
			// Reads as: anvn contains the name, or (aovn contains it and strings are not
			// accepted). Example: x only in aovn, CB_N true, CB_S false; NumChecks gets x mapped
			// to null, x moves from aovn to anvn, is added to lnvn, and is added to gnvn when govn
			// is null or held x.
			if(anvn.Contains(name)||aovn.Contains(name)&&!CB_S)
			{
				if(!CB_N)throw new ConflictingExprTypesException(null,null);
				// A name already known as a string in any of the three groups cannot also become
				// numeric.
				if(asvn.Contains(name)||gsvn.Contains(name)||lsvn.Contains(name))throw new ConflictingExprTypesException(null,null);
				
				// An object name forced to number gets a check entry, added only when none exists
				// yet.
				if(aovn.Contains(name)&&!NumChecks.ContainsKey(name))NumChecks[name]=null;
				
				lovn.Remove(name);
				
				lnvn.Add(name);
				if(aovn.Remove(name))anvn.Add(name);
				// With govn null the name always enters gnvn; otherwise it enters only when govn
				// held it as an object.
				if(govn==null||govn.Remove(name))gnvn.Add(name);
			}
			else if(asvn.Contains(name)||aovn.Contains(name)&&!CB_N)
			{
				if(!CB_S)throw new ConflictingExprTypesException(null,null);
				if(anvn.Contains(name)||gnvn.Contains(name)||lnvn.Contains(name))throw new ConflictingExprTypesException(null,null);
				
				if(aovn.Contains(name)&&!StrChecks.ContainsKey(name))StrChecks[name]=null;
				
				lovn.Remove(name);
				
				lsvn.Add(name);
				if(aovn.Remove(name))asvn.Add(name);
				if(govn==null||govn.Remove(name))gsvn.Add(name);
			}
			else if(aovn.Contains(name))
			{
				// Both kinds are still possible, so the name stays an object; it enters lovn only
				// if this scope has not already settled it as a number or a string.
				if(!lnvn.Contains(name)&&!lsvn.Contains(name))lovn.Add(name);
			}
		}
		public override bool IsSame(IOptExpr oe)
		{
			// Matches by name alone.
			return oe is UnOptVarExpr b&&b.name==name;
		}
		public override string ToString(string[] nvn,string[] svn,string[] ovn)
		{
			// Debug text that marks the name as unfixed; the name arrays are not used.
			return string.Format("(%UnFixed+{0})",name);
		}
		public void SetWrapper(OptExprWrapper wrapper)	{ base.SetWrapper(wrapper); }
	}
	/// <summary>
	/// Numeric variable bound to a slot of a shared double array; Calc copies source[id] into res
	/// on every run, so changing the array changes later results without rebuilding the tree.
	/// </summary>
	public sealed class OptNVarExpr: OptNExprBase, IOptVarExpr
	{
		public double[] source;
		public int id;
		/// <summary>
		/// Reads only the index from the stream; the value array is supplied by the caller.
		/// </summary>
		public OptNVarExpr(System.IO.BinaryReader br,double[] nv)
		{
			source=nv;
			id=br.ReadInt32();
		}
		public OptNVarExpr(double[] source,int id)
		{
			this.source=source;
			this.id=id;
		}
		protected internal OptNVarExpr()
		{}
		public override OptExprBase Copy()
		{
			// The copy shares the same source array.
			return new OptNVarExpr(source,id);
		}
		public override IOptExpr UnFixVarExprs(string[] nn,string[] ns,string[] no)
		=>AsDefinitelyNumExpr(new UnOptVarExpr(nn[id]),null);
		public override bool IsSame(IOptExpr oe)
		{
			// Compares indices only, not the arrays they point into.
			return oe is OptNVarExpr b&&b.id==id;
		}
		public void Calc()
		{
			res=source[id];
		}
		public override IEnumerable<Action> GetCalc()
		{
			// The only step is Calc, because this node has no child to compute first.
			yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			// Written as the opcode, ExprNumType, then the index.
			bw.Write(((byte)OptExprOp.NVar));
			bw.Write(ExprNumType);
			bw.Write(id);
		}
		public override string ToString(string[] nvn,string[] svn,string[] ovn)
		{
			return nvn[id];
		}
		public void SetWrapper(OptExprWrapper wrapper)	{ base.SetWrapper(wrapper); }
	}
	/// <summary>
	/// String counterpart of OptNVarExpr, reading source[id] from a shared string array.
	/// </summary>
	public sealed class OptSVarExpr: OptSExprBase, IOptVarExpr
	{
		public string[] source;
		public int id;
		public OptSVarExpr(System.IO.BinaryReader br,string[] sv)
		{
			source=sv;
			id=br.ReadInt32();
		}
		public OptSVarExpr(string[] source,int id)
		{
			this.source=source;
			this.id=id;
		}
		protected internal OptSVarExpr()
		{}
		public override OptExprBase Copy()
		{
			return new OptSVarExpr(source,id);
		}
		public override IOptExpr UnFixVarExprs(string[] nn,string[] ns,string[] no)
		=>AsStrExpr(new UnOptVarExpr(ns[id]));
		public override bool IsSame(IOptExpr oe)
		{
			return oe is OptSVarExpr b&&b.id==id;
		}
		public void Calc()
		{
			res=source[id];
		}
		public override IEnumerable<Action> GetCalc()
		{
			yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.NVar));
			bw.Write(ExprNumType);
			bw.Write(id);
		}
		public override string ToString(string[] nvn,string[] svn,string[] ovn)
		{
			return svn[id];
		}
		public void SetWrapper(OptExprWrapper wrapper)	{ base.SetWrapper(wrapper); }
	}
	/// <summary>
	/// Object counterpart; its unfixed form is a plain UnOptVarExpr with no type wrapper around it.
	/// </summary>
	public sealed class OptOVarExpr: OptOExprBase, IOptVarExpr
	{
		public object[] source;
		public int id;
		public OptOVarExpr(System.IO.BinaryReader br,object[] ov)
		{
			source=ov;
			id=br.ReadInt32();
		}
		public OptOVarExpr(object[] source,int id)
		{
			this.source=source;
			this.id=id;
		}
		protected internal OptOVarExpr()
		{}
		public override OptExprBase Copy()
		{
			return new OptOVarExpr(source,id);
		}
		public override IOptExpr UnFixVarExprs(string[] nn,string[] ns,string[] no)
		=>new UnOptVarExpr(no[id]);
		public override bool IsSame(IOptExpr oe)
		{
			return oe is OptOVarExpr b&&b.id==id;
		}
		public void Calc()
		{
			res=source[id];
		}
		public override IEnumerable<Action> GetCalc()
		{
			yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.NVar));
			bw.Write(ExprNumType);
			bw.Write(id);
		}
		public override string ToString(string[] nvn,string[] svn,string[] ovn)
		{
			return ovn[id];
		}
		public void SetWrapper(OptExprWrapper wrapper)	{ base.SetWrapper(wrapper); }
	}
	/// <summary>
	/// Holds a numeric root expression and returns its result as a double.
	/// </summary>
	public sealed class OptNExprWrapper: OptExprWrapper
	{
		public OptNExprBase Main;
		public OptNExprWrapper(OptNExprBase Main)
		{
			this.Main=Main;
		}
		public double CalcN(Dictionary<string,double> n_vars,Dictionary<string,string> s_vars)
		{
			// The base StartCalc runs the evaluation with both variable maps; the root's res is
			// read only after that.
			StartCalc(n_vars,s_vars);
			return Main.res;
		}
		public override OptExprBase GetMain()
		{
			return Main;
		}
		public override void SetMain(OptExprBase Main)
		{
			// The cast throws InvalidCastException when the new root is not numeric.
			this.Main=(OptNExprBase)Main;
		}
		protected internal OptNExprWrapper()
		{}
		protected internal override OptExprWrapper GetNewInst()
		{
			var res=new OptNExprWrapper();
		
			// The copied tree is pointed at the new wrapper, so it does not refer back to this
			// one.
			res.Main=(OptNExprBase)Main.Copy();
			res.Main.SetWrapper(res);
			
			return res;
		}
		public override object Calc(Dictionary<string,double> n_vars,Dictionary<string,string> s_vars)
		{
			return CalcN(n_vars,s_vars);
		}
	}
	public sealed class OptSExprWrapper: OptExprWrapper
	{
		public OptSExprBase Main;
		public OptSExprWrapper(OptSExprBase Main)
		{
			this.Main=Main;
		}
		public string CalcS(Dictionary<string,double> n_vars,Dictionary<string,string> s_vars)
		{
			StartCalc(n_vars,s_vars);
			return Main.res;
		}
		public override OptExprBase GetMain()
		{
			return Main;
		}
		public override void SetMain(OptExprBase Main)
		{
			this.Main=(OptSExprBase)Main;
		}
		protected internal OptSExprWrapper()
		{}
		protected internal override OptExprWrapper GetNewInst()
		{
			var res=new OptSExprWrapper();
		
			res.Main=(OptSExprBase)Main.Copy();
			res.Main.SetWrapper(res);
			
			return res;
		}
		public override object Calc(Dictionary<string,double> n_vars,Dictionary<string,string> s_vars)
		{
			return CalcS(n_vars,s_vars);
		}
	}
	public sealed class OptOExprWrapper: OptExprWrapper
	{
		/// <summary>
		/// Typed as any expression, so Calc takes the result through GetRes as an object.
		/// </summary>
		public OptExprBase Main;
		public OptOExprWrapper(OptOExprBase Main)
		{
			this.Main=Main;
		}
		public override OptExprBase GetMain()
		{
			return Main;
		}
		public override void SetMain(OptExprBase Main)
		{
			// Accepts any expression kind, unlike the numeric and string wrappers.
			this.Main=Main;
		}
		protected internal OptOExprWrapper()
		{}
		protected internal override OptExprWrapper GetNewInst()
		{
			var res=new OptOExprWrapper();
		
			res.Main=Main.Copy();
			res.Main.SetWrapper(res);
			
			return res;
		}
		public override object Calc(Dictionary<string,double> n_vars,Dictionary<string,string> s_vars)
		{
			StartCalc(n_vars,s_vars);
			return Main.GetRes();
		}
	}
}
