/*
 * Defines the built-in functions of the optimized expression tree: string length, conversion to a
 * number or a string, key code lookup, a strict number check, and floor, round and ceiling. Each
 * function keeps its arguments in par, lists their expected types in GetTps and checks them
 * through CheckParams when it is built. GetCalc yields the base class's steps before the
 * function's own Calc, so par[0] has its result ready when Calc reads it. Save writes the Func
 * opcode and a per-function tag byte before the base data; Num, DeflyNum and Str also fold their
 * argument away in Optimize when its type or value is already known.
 */
using System;
using System.Collections.Generic;
using ExprParser;


namespace ExprParser_implementation______
{
	/// <summary>
	/// Key made of an operation and two indices; two keys are equal only when all three fields
	/// match.
	/// </summary>
	public struct ExprCoord
	{
		public ArithOp Op;
		public int i1;
		public int i2;
		public static bool operator==(ExprCoord a,ExprCoord b)
		=>a.Op==b.Op&&a.i1==b.i1&&a.i2==b.i2;
		public static bool operator!=(ExprCoord a,ExprCoord b)
		=>!(a==b);
	}
	public sealed class OptFunc_Length:OptNFuncExpr
	{
		/// <summary>
		/// Loading constructor: hands the reader, function name and value arrays to the base.
		/// </summary>
		public OptFunc_Length(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"Length",nvn,svn,ovn)
		{}
		public override void CheckParams()
		{
			base.CheckParamsBase();
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(string)};
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			// The Func opcode, then a tag byte that sets this function apart from the others in
			// the saved form.
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)1));
			base.Save(bw);
		}
		public OptFunc_Length(OptExprBase[] par)
		{
			this.par=par;name="Length";
			// Arguments are checked at once, so a wrong call fails while the tree is being built,
			// not while it is evaluated.
			CheckParams();
		}
		protected internal OptFunc_Length()
		{}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>new OptFunc_Length(par);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
		public void Calc()
		{
			object a=par[0].GetRes();
			// Example: "abc" gives 3; a null or non-string result throws with index 0, the
			// expected string type and the actual type, which is null for a null value.
			if(a is string res)this.res=res.Length;
			else throw new InvalidFuncParamTypesException(this,name,0,typeof(string),a?.GetType());
		}
	}
	public sealed class OptFunc_Num:OptNFuncExpr
	{
		public OptFunc_Num(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"Num",nvn,svn,ovn)
		{}
		public override void CheckParams()
		{
			// Only the count is checked, since any argument type is accepted.
			if(par.Length!=1)throw new InvalidFuncParamCountException(this,name,1,par.Length);
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(object)};
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public OptFunc_Num(OptExprBase[] par)
		{
			this.par=par;name="Num";
			CheckParams();
		}
		public void Calc()
		{
			object a=par[0].GetRes();
			// A double passes through and null becomes 0; any other value goes to TryStrToFloat as
			// a string, or as null when it is not a string, and a false return throws.
			if(a is double res1)res=res1;
			else if(a is null)res=0;
			else if(!PABCSystem.PABCSystem.TryStrToFloat(a as string,ref res))throw new InvalidFuncParamTypesException(this,name,0,typeof(double),a?.GetType());
		}
		
		public override IOptExpr Optimize(string[] nvn,string[] svn,string[] ovn)
		{
			// The argument is optimized first, and the node is rebuilt only when that returned a
			// different object.
			OptExprBase tmp=(par[0].Optimize(nvn,svn,ovn) as OptExprBase);
			OptFunc_Num self=(!ReferenceEquals(tmp,par[0]))?new OptFunc_Num(new OptExprBase[]{tmp}):this;
			// Example: Num(x) with x a numeric variable becomes just x; a literal argument is
			// evaluated now and folded into a numeric literal.
			if(self.par[0] is OptNExprBase)return self.par[0];
			if(self.par[0] is IOptLiteralExpr){self.Calc();return new OptNLiteralExpr(self.res);}
			return self;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)2));
			base.Save(bw);
		}
		protected internal OptFunc_Num()
		{}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>new OptFunc_Num(par);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
	}
	public sealed class OptFunc_KeyCode:OptNFuncExpr
	{
		public OptFunc_KeyCode(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"KeyCode",nvn,svn,ovn)
		{}
		public override void CheckParams()
		{
			base.CheckParamsBase();
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(string)};
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)3));
			base.Save(bw);
		}
		public OptFunc_KeyCode(OptExprBase[] par)
		{
			this.par=par;name="KeyCode";
			CheckParams();
		}
		protected internal OptFunc_KeyCode()
		{}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>new OptFunc_KeyCode(par);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
		public void Calc()
		{
			object a=par[0].GetRes();
			switch(a)
			{
				// The looked-up code is cast to uint and then stored in res as a double.
				case string key_name:res=(uint)KCDData.KCDData.GetKeyCode(key_name);break;
				default:throw new InvalidFuncParamTypesException(this,name,0,typeof(string),a?.GetType());
			}
		}
	}
	/// <summary>
	/// Number that must not come from a string; the check runs both when the tree is built and when
	/// it is evaluated.
	/// </summary>
	public sealed class OptFunc_DeflyNum:OptNFuncExpr
	{
		/// <summary>
		/// Hook run when the argument is a string; the default throws ExpectedNumValueException.
		/// </summary>
		internal Action ifnot;
		
		public OptFunc_DeflyNum(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"DeflyNum",nvn,svn,ovn)
		{ifnot=DefaultIfNot;}
		internal void DefaultIfNot()
		{
			throw new ExpectedNumValueException(this);
		}
		public override void CheckParams()
		{
			if(par.Length!=1)throw new InvalidFuncParamCountException(this,name,1,par.Length);
			// An argument already typed as a string triggers ifnot here, before any evaluation.
			if(par[0] is OptSExprBase)ifnot();
		}
		public OptFunc_DeflyNum(OptExprBase[] par,Action ifnot)
		{
			this.par=par;name="DeflyNum";
			// A null hook falls back to the default, so ifnot is never null after construction.
			this.ifnot=ifnot==null?DefaultIfNot:ifnot;
			CheckParams();
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(double)};
		}
		public override IOptExpr Optimize(string[] nvn,string[] svn,string[] ovn)
		{
			OptExprBase tmp=(par[0].Optimize(nvn,svn,ovn) as OptExprBase);
			OptFunc_DeflyNum self=!ReferenceEquals(tmp,par[0])?
			new OptFunc_DeflyNum(new OptExprBase[]{tmp},ifnot):this;
			self.CheckParams();
			if(self.par[0] is OptNExprBase)return self.par[0];
			// A null literal argument folds to the numeric literal 0.
			if(self.par[0] is OptNullLiteralExpr)return new OptNLiteralExpr(0);
			return self;
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)4));
			base.Save(bw);
		}
		protected internal OptFunc_DeflyNum()
		{ifnot=DefaultIfNot;}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>
		new OptFunc_DeflyNum(par,ifnot);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
		public void Calc()
		{
			object a=par[0].GetRes();
			// If ifnot returns instead of throwing, res keeps the value from the previous run.
			if(a is string)ifnot();
			else res=OptExprBase.ObjToNumUnsafe(a);
		}
	}
	public sealed class OptFunc_Str:OptSFuncExpr
	{
		public OptFunc_Str(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"Str",nvn,svn,ovn)
		{}
		public override void CheckParams()
		{
			if(par.Length!=1)throw new InvalidFuncParamCountException(this,name,1,par.Length);
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(object)};
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public OptFunc_Str(OptExprBase[] par)
		{
			this.par=par;name="Str";
			CheckParams();
		}
		public override IOptExpr Optimize(string[] nvn,string[] svn,string[] ovn)
		{
			OptExprBase tmp=(par[0].Optimize(nvn,svn,ovn) as OptExprBase);
			// Same folding as Num: an argument already typed as a string is returned as is, and a
			// literal becomes a string literal now.
			OptFunc_Str self=(!ReferenceEquals(tmp,par[0]))?new OptFunc_Str(new OptExprBase[]{tmp}):this;
			if(self.par[0] is OptSExprBase)return self.par[0];
			if(self.par[0] is IOptLiteralExpr){self.Calc();return new OptSLiteralExpr(self.res);}
			return self;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)5));
			base.Save(bw);
		}
		protected internal OptFunc_Str()
		{}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>new OptFunc_Str(par);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
		// as StmBase.ObjToStr: num in invariant format, null as ""
		public void Calc()
		{
			res=StmParser.StmBase.ObjToStr(par[0].GetRes());
		}
	}
	public sealed class OptFunc_Floor:OptNFuncExpr
	{
		public OptFunc_Floor(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"Floor",nvn,svn,ovn)
		{}
		public override void CheckParams()
		{
			base.CheckParamsBase();
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(double)};
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)7));
			base.Save(bw);
		}
		public OptFunc_Floor(OptExprBase[] par)
		{
			this.par=par;name="Floor";
			CheckParams();
		}
		protected internal OptFunc_Floor()
		{}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>new OptFunc_Floor(par);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
		public void Calc()
		{
			object a=par[0].GetRes();
			// Example: -1.5 gives -2; any non-double, null included, throws.
			if(a is double arg)res=Math.Floor(arg);
			else throw new InvalidFuncParamTypesException(this,name,0,typeof(double),a?.GetType());
		}
	}
	public sealed class OptFunc_Round:OptNFuncExpr
	{
		public OptFunc_Round(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"Round",nvn,svn,ovn)
		{}
		public override void CheckParams()
		{
			base.CheckParamsBase();
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(double)};
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)8));
			base.Save(bw);
		}
		public OptFunc_Round(OptExprBase[] par)
		{
			this.par=par;name="Round";
			CheckParams();
		}
		protected internal OptFunc_Round()
		{}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>new OptFunc_Round(par);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
		public void Calc()
		{
			object a=par[0].GetRes();
			// Math.Round with no mode rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
			if(a is double arg)res=Math.Round(arg);
			else throw new InvalidFuncParamTypesException(this,name,0,typeof(double),a?.GetType());
		}
	}
	public sealed class OptFunc_Ceil:OptNFuncExpr
	{
		public OptFunc_Ceil(System.IO.BinaryReader br,double[] nvn,string[] svn,object[] ovn):base(br,
		"Ceil",nvn,svn,ovn)
		{}
		public override void CheckParams()
		{
			base.CheckParamsBase();
		}
		public override Type[] GetTps()
		{
			return new Type[]{typeof(double)};
		}
		public override IEnumerable<Action> GetCalc()
		{
			foreach(var a in BaseGetCalc())yield return a;yield return Calc;
		}
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(((byte)OptExprOp.Func));
			bw.Write(((byte)9));
			base.Save(bw);
		}
		public OptFunc_Ceil(OptExprBase[] par)
		{
			this.par=par;name="Ceil";
			CheckParams();
		}
		protected internal OptFunc_Ceil()
		{}
		public override IOptFuncExpr GetNewInst(OptExprBase[] par)
		=>new OptFunc_Ceil(par);
		public IEnumerable<Action> BaseGetCalc()
		{
			return base.GetCalc();
		}
		public void Calc()
		{
			object a=par[0].GetRes();
			// Example: -1.5 gives -1 and 2.1 gives 3; a non-double throws.
			if(a is double arg)res=Math.Ceiling(arg);
			else throw new InvalidFuncParamTypesException(this,name,0,typeof(double),a?.GetType());
		}
	}
}
