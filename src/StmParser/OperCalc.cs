using System;
using System.IO;
using ExprParser;

namespace StmParser
{
	/// \~english
	/// <summary><para titleref="OperConstSleep">Implements a halt on program \
	/// execution (sleep) of the given length (binded to this command). Analog of '<code>sleep val</code>'.</para>
	/// </summary>
	public sealed class OperConstSleep : OperStmBase
	{
		/// \~english
		/// <summary><para typeparam="OperConstSleep.Milliseconds">Number of milliseconds to wait until program execution is continued.</para></summary>
		public Int32 Milliseconds;

		public void InitOperConstSleep()
		{
		}

		internal void Calc(ExecutingContext ec)
		{
			// Milliseconds is not checked here. Negative values are rejected in OperSleep.Simplify
			// before an instance is built.
			PABCSystem.PABCSystem.Sleep(Milliseconds);
		}
		
		/// \~english
		/// <summary><para titleref="OperConstSleep.OperConstSleep(Int32, StmBlock)">Creates \
		/// a new instance of an operator. Used in optimisation proccesses.</para></summary>
		/// <param name="l">Number of milliseconds to wait till program execution is continued.</param>
		/// <param name="bl">Containing block.</param>
		public OperConstSleep(Int32 l, StmBlock bl)
		{
			InitOperConstSleep();
			this.Milliseconds = l;
			this.bl = bl;
			scr = bl.scr;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.IsSame(StmBase)">Check if the given command is \
		/// the same as the current instance.</para></summary>
		public override bool IsSame(StmBase stm)
		{
			if (!(stm is OperConstSleep p))
				return false;
			// Only the delay is compared; the containing block does not affect sameness.
			return Milliseconds == p.Milliseconds;
		}
		
		/// \~english
		/// <summary><para titleref="OperConstSleep.Save(BinaryWriter)">Saves the current instance with a permitter BinaryWriter object.</para></summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			// The layout is ST_MISC, then a sub-code unique within ST_MISC, then the payload. Load
			// reads only the payload, so the two codes are consumed before it is called.
			bw.Write((byte)StmType.ST_MISC);
			bw.Write((byte)129);
			// Written as a 4-byte Int32 to match ReadInt32 in Load.
			bw.Write(Milliseconds);
		}
		
		/// \~english
		/// <summary><para titleref="OperConstSleep.Load(BinaryReader)">Loads the instance of an operator with a permitted BinaryReader object. Doesn't load base stm class.</para></summary>
		/// <param name="br">BinaryReader, with which we are loading the instance.</param>
		public static OperStmBase Load(BinaryReader br)
		{
			OperConstSleep result = new OperConstSleep();
			// Only the delay is restored here; bl and scr are not set by this method.
			result.Milliseconds = br.ReadInt32();
			return result;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetCalc()">Returns the actions that \
		/// are required in order to replicate the functionality of the current instance.</para></summary>
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			yield return Calc;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ToString()">Converts the current instance to a string. An analog of <c>ToString</c> method from <c>object</c>.</para></summary>
		public override string ToString()
		{
			return $"Sleep {Milliseconds} [Const]";
		}
		
		/// \~english
		/// <summary><para titleref="OperConstSleep.OperConstSleep()">Creates an empty instance of the operator. Should only be used internaly.</para></summary>
		protected internal
		OperConstSleep()
			: base()
			=> InitOperConstSleep();
	}
	
	/// \~english
	/// <summary><para titleref="OperConstOutput">Implements an output of the given \
	/// string to the output pane (binded to this command). Analog of '<code>output "text"</code>'.</para>
	/// </summary>
	public sealed class OperConstOutput : OperStmBase
	{
		/// \~english
		/// <summary><para typeparam="OperConstOutput.Text">String to print to the output pane.</para></summary>
		public String Text;

		public void InitOperConstOutput()
		{
			// Runs before any field is assigned, so an instance from the parameterless constructor
			// starts with "" until Load overwrites it.
			if (String.IsNullOrEmpty(Text)) Text = "";
		}

		internal void Calc(ExecutingContext ec)
		{
			// Copied to a local so the null check and the call see the same delegate. With no
			// output handler, the text is dropped silently.
			var v = ec.scr.otp;
			if (v != null)
				v(Text);
		}
		
		/// \~english
		/// <summary><para titleref="OperConstOutput.OperConstOutput(String, StmBlock)">Creates a new instance of an operator. Used in optimisation proccesses.</para></summary>
		/// <param name="otp">String to print to the output pane.</param>
		/// <param name="bl">Containing block.</param>
		public OperConstOutput(String otp, StmBlock bl)
		{
			InitOperConstOutput();
			this.Text = otp;
			this.bl = bl;
			scr = bl.scr;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.IsSame(StmBase)">Check if the given command is the same as the current instance.</para></summary>
		public override bool IsSame(StmBase stm)
		{
			if (!(stm is OperConstOutput p))
				return false;
			return Text == p.Text;
		}
		
		/// \~english
		/// <summary><para titleref="OperConstOutput.Save(BinaryWriter)">Saves the current instance with a permitter BinaryWriter object.</para></summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_MISC);
			bw.Write((byte)131);
			// BinaryWriter writes a length-prefixed string, which ReadString in Load reads back.
			bw.Write(Text);
		}
		
		/// \~english
		/// <summary><para titleref="OperConstOutput.Load(BinaryReader)">Loads the instance of an operator with a permitted BinaryReader object. Doesn't load base stm class.</para></summary>
		/// <param name="br">BinaryReader, with which we are loading the instance.</param>
		public static OperStmBase Load(BinaryReader br)
		{
			OperConstOutput result = new OperConstOutput();
			result.Text = br.ReadString();
			return result;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetCalc()">Returns the actions that \
		/// are required in order to replicate the functionality of the current instance.</para></summary>
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			yield return Calc;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ToString()">Converts the current instance to a string. An analog of <c>ToString</c> method from <c>object</c>.</para></summary>
		/// <remarks><para><b>Uses</b> OperConstOutput.Text</para></remarks>
		public override string ToString()
		{
			// Escaped so quotes and control characters in the text stay readable inside the quoted
			// listing form.
			return $"Output \"{ExprParser_implementation______.ExprParser_implementation______.EscapeStrSyms(Text)}\" [Const]";
		}
		
		/// \~english
		/// <summary><para titleref="OperConstOutput.OperConstOutput()">Creates an empty instance of the operator. Should only be used internaly.</para></summary>
		protected internal
		OperConstOutput()
			: base()
			=> InitOperConstOutput();
	}
	
	/// \~english
	/// <summary><para titleref="OperSleep">Implements a halt on program execution (sleep) of the given length. Analog of '<code>sleep length</code>'.</para>
	/// </summary>
	public sealed class OperSleep : OperStmBase
	{
		/// \~english
		/// <summary><para typeparam="OperSleep.Length">Number of milliseconds to wait until program execution is continued.</para></summary>
		public InputNValue Length;

		public void InitOperSleep()
		{
		}

		internal void Calc(ExecutingContext ec)
		{
			// The value is known only at run time, so the range check repeats here with the script
			// attached. A negative length throws rather than being passed to Sleep.
			Int32 _l = StmBase.NumToInt(null, Length.res);
			if (_l<0)
				throw new InvalidSleepLengthException(ec.scr, _l);
			PABCSystem.PABCSystem.Sleep(_l);
		}
		
		/// \~english
		/// <summary><para titleref="OperSleep.OperSleep(StmBlock, string[])">Creates a new instance of an operator.</para></summary>
		/// <param name="bl">Containing block.</param>
		/// <param name="par">Proccesed command parameters.</param>
		/// <exception cref="InsufficientStmParamCount">Thrown when par contains \
		///  less than 2 elements.</exception>
		public OperSleep(StmBlock bl, string[] par)
		{
			InitOperSleep();
			if (par.Length < 2)
				throw new InsufficientStmParamCount(bl.scr, 2, par);
			// Only par[1] is used; any further parameters are ignored.
			Length = new DInputNValue(par[1]);
		}
		
		/// \~english
		/// <summary><para titleref="OperSleep.OperSleep(InputNValue, StmBlock)">Creates a new instance of an operator. Used in optimisation proccesses.</para></summary>
		/// <param name="l">Container with number of milliseconds to wait till program execution is continued.</param>
		/// <param name="bl">Containing block.</param>
		public OperSleep(InputNValue l, StmBlock bl)
		{
			InitOperSleep();
			this.Length = l;
			this.bl = bl;
			scr = bl.scr;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.IsSame(StmBase)">Check if the given command is the same as the current instance.</para></summary>
		public override bool IsSame(StmBase stm)
		{
			if (!(stm is OperSleep p))
				return false;
			return Length.IsSame(p.Length);
		}
		
		/// \~english
		/// <summary><para titleref="OperSleep.Simplify(InputNValue)">Returns simplified version of current instance \
		/// based on the given optimisation info.</para></summary>
		/// <param name="nl">Number of milliseconds to wait until program execution is continued.</param>
		public StmBase Simplify(InputNValue nl)
		{
			// A static value is folded into OperConstSleep. A negative length is therefore
			// rejected during optimisation, with no script attached to the exception.
			if (nl is SInputNValue)
			{
				int _l = StmBase.NumToInt(null, nl.res);
				if (_l < 0)
					throw new InvalidSleepLengthException(null, _l);
				return new OperConstSleep(_l, bl);
			}
			// Reference comparison: when optimisation returned the same value object, this
			// instance is reused instead of rebuilt.
			if (nl == Length)
				return this;
			return new OperSleep(nl, bl);
		}
		
		/// \~english
		/// <summary><para titleref="OperSleep.Optimize(IEnumerable<StmBlock>, HashSet<string>, HashSet<string>)">Checks the given command for exceptions and returns its' simplified version.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		public override StmBase Optimize(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn)
		{
			return Simplify(Length.Optimize(nvn, svn));
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.FinalOptimize(IEnumerable<StmBlock>, HashSet<string>, HashSet<string>, HashSet<string>)">Checks the given command for exceptions and returns its' simplified version.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="ovn">Changeable set of names for object variables present \
		/// at program execution before this command is executed.</param>
		public override StmBase FinalOptimize(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn, System.Collections.Generic.HashSet<string> ovn)
		{
			// Same as Optimize, but also tracks object variables.
			return Simplify(Length.FinalOptimize(nvn, svn, ovn));
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ReplaceVar(string,OptExprBase,string[],string[],string[])">Replaces variable name in the current instance \
		/// E.g. if state is "SetNum ret [+] a b" and the method was called with \
		/// arguments "a", "OptExprLit(5)", "targ", "vn1", "vn2", then at \
		/// exit state is "SetNum ret [+] 5 b" and associated vn1, vn2 arrays are \
		/// changed.</para></summary>
		/// <remarks><para><b>Uses</b> OperSleep.Length</para></remarks>
		/// <param name="vname">Variable name that needs to be changed.</param>
		/// <param name="oe">New value for the variable.</param>
		/// <param name="envn">Names array for number variables contained by \
		/// <c>oe</c>.</param>
		/// <param name="esvn">Names array for string variables contained by \
		/// <c>oe</c>.</param>
		/// <param name="eovn">Names array for object variables contained by \
		/// <c>oe</c>.</param>
		public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn = null, string[] esvn = null, string[] eovn = null)
		{
			// Substituting a literal can make Length static, in which case the result is an
			// OperConstSleep.
			return Simplify(Length.ReplaceVar(vname, oe, envn, esvn, eovn));
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetAllExprs()">A method that returns all expressions contained in the command</para></summary>
		/// <remarks><para><b>Uses</b> OperSleep.Length</para></remarks>
		public override System.Collections.Generic.IEnumerable<OptExprWrapper> GetAllExprs()
			=> Length.GetAllExprs();
		
		/// \~english
		/// <summary><para titleref="OperSleep.Save(BinaryWriter)">Saves the current instance with a permitter BinaryWriter object.</para></summary>
		/// <remarks><para><b>Uses</b> OperSleep.Length</para></remarks>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_MISC);
			// Sub-code 1 under ST_MISC; it must differ from every other ST_MISC command's code.
			bw.Write((byte)1);
			// The value's own format follows, so Load must use InputNValue.Load to stay in step.
			Length.Save(bw);
		}
		
		/// \~english
		/// <summary><para titleref="OperSleep.Load(BinaryReader)">Loads the instance of an operator with a permitted BinaryReader object. Doesn't load base stm class.</para></summary>
		/// <param name="br">BinaryReader, with which we are loading the instance.</param>
		public static OperStmBase Load(BinaryReader br)
		{
			OperSleep result = new OperSleep();
			result.Length = InputNValue.Load(br);
			return result;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetCalc()">Returns the actions that \
		/// are required in order to replicate the functionality of the current instance.</para></summary>
		/// <remarks><para><b>Uses</b> OperSleep.Length</para></remarks>
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			// Order matters: Length's action computes Length.res, which Calc reads next.
			yield return Length.GetCalc();
			yield return Calc;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ToString()">Converts the current instance to a string. An analog of <c>ToString</c> method from <c>object</c>.</para></summary>
		/// <remarks><para><b>Uses</b> StmParser.StmBase.AddVarTypesComments(StringBuilder, IEnumerable<OptExprWrapper>)</para>
		/// <para><b>Uses</b> OperSleep.Length</para></remarks>
		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("Sleep ");
			sb.Append(Length.ToString());
			AddVarTypesComments(sb, Length.GetAllExprs());
			return sb.ToString();
		}
		
		/// \~english
		/// <summary><para titleref="OperSleep.OperSleep()">Creates an empty instance of the operator. Should only be used internaly.</para></summary>
		protected internal
		OperSleep()
			: base()
			=> InitOperSleep();
	}
	
	/// \~english
	/// <summary><para titleref="OperRandom">Implements a setting of a value \
	/// of a variable (binded to this command) as a random value. Analog of '<code>rnd varname</code>'.</para>
	/// </summary>
	public sealed class OperRandom : OperStmBase
	{
		/// \~english
		/// <summary><para typeparam="OperRandom.vname">Name of the variable needs \
		/// to be set to a random value.</para></summary>
		public String vname;

		public void InitOperRandom()
		{
			if (String.IsNullOrEmpty(vname)) vname = "";
		}

		internal void Calc(ExecutingContext ec)
		{			
			// The variable always receives a number, whatever type it had before.
			ec.SetVar(vname,PABCSystem.PABCSystem.Random());
		}
		
		/// \~english
		/// <summary><para titleref="OperRandom.OperRandom(StmBlock, string[])">Creates \
		/// a new instance of an operator.</para></summary>
		/// <param name="bl">Containing block.</param>
		/// <param name="par">Proccesed command parameters.</param>
		/// <exception cref="InsufficientStmParamCount">Thrown when par contains \
		///  less than 2 elements.</exception>
		public OperRandom(StmBlock bl, string[] par)
		{
			InitOperRandom();
			// Only par[1] is used as the target name; extras are ignored.
			if (par.Length < 2)
				throw new InsufficientStmParamCount(bl.scr, 2, par);
			vname = par[1];
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.IsSame(StmBase)">Check if the given command is the same as the current instance.</para></summary>
		public override bool IsSame(StmBase stm)
		{
			if (!(stm is OperRandom p))
				return false;
			return vname == p.vname;
		}
		
		/// <summary>
		/// rnd writes vname, so it is checked against single definitions (read-only or const) made
		/// in other files.
		/// </summary>
		public override void CheckSngDef()
			=> scr.CheckCanOverride(vname,bl.fname);

		/// \~english
		/// <summary><para titleref="OperRandom.Simplify(HashSet<string>, HashSet<string>, HashSet<string>)">Returns simplified version of current instance \
		/// based on the given optimisation info.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="ovn">Changeable set of names for object variables present \
		/// at program execution before this command is executed.</param>
		public StmBase Simplify(System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn, System.Collections.Generic.HashSet<string> ovn)
		{
			// After rnd, vname is known to hold a number. It joins the number set and leaves the
			// string and object sets, so later commands do not treat it as a string.
			nvn.Add(vname);
			svn.Remove(vname);
			// Optimize passes no object set, so null is allowed here.
			if (ovn != null) ovn.Remove(vname);
			return this;
		}
		
		/// \~english
		/// <summary><para titleref="OperRandom.Optimize(IEnumerable<StmBlock>, HashSet<string>, HashSet<string>)">Checks the given command for exceptions and returns its' simplified version.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		public override StmBase Optimize(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn)
		{
			// Always returns this instance; only the name sets change.
			return Simplify(nvn,svn,null);
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.FinalOptimize(IEnumerable<StmBlock>, HashSet<string>, HashSet<string>, HashSet<string>)">Checks the given command for exceptions and returns its' simplified version.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="ovn">Changeable set of names for object variables present \
		/// at program execution before this command is executed.</param>
		public override StmBase FinalOptimize(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn, System.Collections.Generic.HashSet<string> ovn)
		{
			return Simplify(nvn,svn,ovn);
		}
		
		/// \~english
		/// <summary><para titleref="OperRandom.DoesRewriteVar(string)">Check if \
		/// the given variable is modified when program execution reaches \
		/// current command.</para></summary>
		/// <param name="vn">Name of the variable in question.</param>
		/// <remarks><para><b>Uses</b> OperRandom.vname</para></remarks>
		public override bool DoesRewriteVar(string vn)
		{
			// Exact, case-sensitive match on the name.
			return vname == vn;
		}
		
		/// \~english
		/// <summary><para titleref="OperRandom.Save(BinaryWriter)">Saves the current instance with a permitted BinaryWriter object.</para></summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_MISC);
			// Sub-code 2 under ST_MISC, followed by the name as a length-prefixed string.
			bw.Write((byte)2);
			bw.Write(vname);
		}
		
		/// \~english
		/// <summary><para titleref="OperRandom.Load(BinaryReader)">Loads the instance of an operator with a permitted BinaryReader object. Doesn't load base stm class.</para></summary>
		/// <param name="br">BinaryReader, with which we are loading the instance.</param>
		public static OperStmBase Load(BinaryReader br)
		{
			OperRandom result = new OperRandom();
			result.vname = br.ReadString();
			return result;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetCalc()">Returns the actions that \
		/// are required in order to replicate the functionality of the current instance.</para></summary>
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			yield return Calc;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ToString()">Converts the current instance to a string. An analog of <c>ToString</c> method from <c>object</c>.</para></summary>
		public override string ToString()
		{
			return $"Random {vname} [Const]";
		}
		
		/// \~english
		/// <summary><para titleref="OperRandom.OperRandom()">Creates an empty instance of the operator. Should only be used internaly.</para></summary>
		protected internal
		OperRandom()
			: base()
			=> InitOperRandom();
	}
	
	/// \~english
	/// <summary><para titleref="OperOutput">Implements an output of the given \
	/// value to the output pane. Analog of '<code>output expr</code>'.</para>
	/// </summary>
	public sealed class OperOutput : OperStmBase
	{
		/// \~english
		/// <summary><para typeparam="OperOutput.Source">Value to print to the output pane.</para></summary>
		public InputSValue Source;

		public void InitOperOutput()
		{
		}

		/// <summary>
		/// Source.res must already be filled by Source's own action, which GetCalc yields first.
		/// </summary>
		internal void Calc(ExecutingContext ec)
		{
			var v = ec.scr.otp;
			if (v != null)
				v(Source.res);
		}
		
		/// \~english
		/// <summary><para titleref="OperOutput.OperOutput(StmBlock, string[])">Creates a new instance of an operator.</para></summary>
		/// <param name="bl">Containing block.</param>
		/// <param name="par">Proccesed command parameters.</param>
		/// <exception cref="InsufficientStmParamCount">Thrown when par contains \
		///  less than 2 elements.</exception>
		public OperOutput(StmBlock bl, string[] par)
		{
			InitOperOutput();
			if (par.Length < 2)
				throw new InsufficientStmParamCount(bl.scr, 2, par);
			// Only par[1] is used; it is parsed as a dynamic string value.
			Source = new DInputSValue(par[1]);
		}
		
		/// \~english
		/// <summary><para titleref="OperOutput.OperOutput(InputSValue, StmBlock)">Creates a new instance of an operator. Used in optimisation proccesses.</para></summary>
		/// <param name="otp">Value to print to the output pane.</param>
		/// <param name="bl">Containing block.</param>
		public OperOutput(InputSValue otp, StmBlock bl)
		{
			InitOperOutput();
			this.Source = otp;
			this.bl = bl;
			scr = bl.scr;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.IsSame(StmBase)">Check if the given command is the same as the current instance.</para></summary>
		public override bool IsSame(StmBase stm)
		{
			if (!(stm is OperOutput p))
				return false;
			return Source.IsSame(p.Source);
		}
		
		/// \~english
		/// <summary><para titleref="OperOutput.Simplify(InputSValue)">Returns simplified version of current instance \
		/// based on the given optimisation info.</para></summary>
		/// <param name="notp">Value to print to the output pane.</param>
		public StmBase Simplify(InputSValue notp)
		{
			// A static string is folded into OperConstOutput, which skips evaluation at run time.
			if (notp is SInputSValue)
				return new OperConstOutput(notp.res, bl);
			// Reference comparison: an unchanged value object keeps this instance.
			if (Source == notp)
				return this;
			return new OperOutput(notp, bl);
		}
		
		/// \~english
		/// <summary><para titleref="OperOutput.Optimize(IEnumerable<StmBlock>, HashSet<string>, HashSet<string>)">Checks the given command for exceptions and returns its' simplified version.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		public override StmBase Optimize(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn)
		{
			return Simplify(Source.Optimize(nvn, svn));
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.FinalOptimize(IEnumerable<StmBlock>, HashSet<string>, HashSet<string>, HashSet<string>)">Checks the given command for exceptions and returns its' simplified version.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="ovn">Changeable set of names for object variables present \
		/// at program execution before this command is executed.</param>
		public override StmBase FinalOptimize(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn, System.Collections.Generic.HashSet<string> ovn)
		{
			return Simplify(Source.FinalOptimize(nvn, svn, ovn));
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ReplaceVar(string,OptExprBase,string[],string[],string[])">Replaces variable name in the current instance \
		/// E.g. if state is "SetNum ret [+] a b" and the method was called with \
		/// arguments "a", "OptExprLit(5)", "targ", "vn1", "vn2", then at \
		/// exit state is "SetNum ret [+] 5 b" and associated vn1, vn2 arrays are \
		/// changed.</para></summary>
		/// <param name="vname">Variable name that needs to be changed.</param>
		/// <param name="oe">New value for the variable.</param>
		/// <param name="envn">Names array for number variables contained by \
		/// <c>oe</c>.</param>
		/// <param name="esvn">Names array for string variables contained by \
		/// <c>oe</c>.</param>
		/// <param name="eovn">Names array for object variables contained by \
		/// <c>oe</c>.</param>
		public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn = null, string[] esvn = null, string[] eovn = null)
		{
			// The parameter vname here is the variable being replaced, not a field of this class.
			return Simplify(Source.ReplaceVar(vname, oe, envn, esvn, eovn));
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetAllExprs()">A method that returns all expressions contained in the command</para></summary>
		/// <remarks><para><b>Uses</b> OperOutput.Source</para></remarks>
		public override System.Collections.Generic.IEnumerable<OptExprWrapper> GetAllExprs()
			=> Source.GetAllExprs();
		
		/// \~english
		/// <summary><para titleref="OperOutput.Save(BinaryWriter)">Saves the current instance with a permitter BinaryWriter object.</para></summary>
		/// <remarks><para><b>Uses</b> OperOutput.Source</para></remarks>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_MISC);
			// Sub-code 3 under ST_MISC, followed by Source in its own format, read back by
			// InputSValue.Load.
			bw.Write((byte)3);
			Source.Save(bw);
		}
		
		/// \~english
		/// <summary><para titleref="OperOutput.Load(BinaryReader)">Loads the instance of an operator with a permitted BinaryReader object. Doesn't load base stm class.</para></summary>
		/// <param name="br">BinaryReader, with which we are loading the instance.</param>
		public static OperStmBase Load(BinaryReader br)
		{
			OperOutput result = new OperOutput();
			result.Source = InputSValue.Load(br);
			return result;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetCalc()">Returns the actions that \
		/// are required in order to replicate the functionality of the current instance.</para></summary>
		/// <remarks><para><b>Uses</b> OperOutput.Source</para></remarks>
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			// Order matters: Source's action must run before Calc reads Source.res.
			yield return Source.GetCalc();
			yield return Calc;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ToString()">Converts the current instance to a string. An analog of <c>ToString</c> method from <c>object</c>.</para></summary>
		/// <remarks><para><b>Uses</b> OperOutput.Source</para>
		/// <para><b>Uses</b> StmParser.StmBase.AddVarTypesComments(StringBuilder, IEnumerable<OptExprWrapper>)</para></remarks>
		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("Output ");
			sb.Append(Source.ToString());
			AddVarTypesComments(sb, Source.GetAllExprs());
			return sb.ToString();
		}
		
		/// \~english
		/// <summary><para titleref="OperOutput.OperOutput()">Creates an empty instance of the operator. Should only be used internaly.</para></summary>
		protected internal
		OperOutput()
			: base()
			=> InitOperOutput();
	}
}
