using System;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
	/// \~english
	/// <summary><para titleref="OperCallIf">Implements conditional execution \
	/// of a block. Analog of '<code>if exp [=|<|>] exp then bl else bl</code>'.</para>
	/// </summary>
	public sealed class OperCallIf : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
	{
		/// \~english
		/// <summary><para typeparam="OperCallIf.Operand1">First (left) evaluation expression.</para></summary>
		public OptExprWrapper Operand1;
		/// \~english
		/// <summary><para typeparam="OperCallIf.Operand2">Second (right) evaluation expression.</para></summary>
		public OptExprWrapper Operand2;
		/// \~english
		/// <summary><para typeparam="OperCallIf.compr">Comparison type.</para></summary>
		public comprT compr;
		/// \~english
		/// <summary><para typeparam="OperCallIf.CalledBlock1">Block, called on a successful comparison.</para></summary>
		public StmBlockRef CalledBlock1;
		/// \~english
		/// <summary><para typeparam="OperCallIf.CalledBlock2">Block, called on a unsuccessful comparison.</para></summary>
		public StmBlockRef CalledBlock2;

		public void InitOperCallIf()
		{
		}

		internal void Calc(ExecutingContext ec)
		{
			ec.Push(ec.next);
			var l = Operand1.Calc(ec.nvs, ec.svs);
			var r = Operand2.Calc(ec.nvs, ec.svs);			
			ec.next = comp_obj(l,r) ? CalledBlock1.GetBlock(ec.scr) : CalledBlock2.GetBlock(ec.scr);
		}
		
		public System.Collections.Generic.IEnumerable<StmBlockRef> GetRefs()
		{
			yield return CalledBlock1;
			yield return CalledBlock2;
		}
		
		/// \~english
		/// <summary><para titleref="OperCallIf.OperCallIf(StmBlock, string[])">Creates a new instance of an operator.</para></summary>
		/// <param name="bl">Containing block.</param>
		/// <param name="par">Proccesed command parameters.</param>
		/// <exception cref="InsufficientStmParamCount">Thrown when par contains \
		///  less than 6 elements.</exception>
		/// <exception cref="InvalidCompNameException">Thrown when there's no such comparison \
		/// operator as <c>par[2]</c>.</exception>
		public OperCallIf(StmBlock bl, string[] par)
		{
			InitOperCallIf();
			if (par.Length < 6)
				throw new InsufficientStmParamCount(bl.scr, 6, par);
			if (par[2].Length != 1)
				throw new InvalidCompNameException(bl.scr, par[2]);
			switch (par[2][0])
			{
				case '=':
					compr = comprT.equ;
					break;
				case '<':
					compr = comprT.less;
					break;
				case '>':
					compr = comprT.more;
					break;
				default:
					throw new InvalidCompNameException(bl.scr, par[2]);
			}
			Operand1 = OptExprWrapper.FromExpr(Expr.FromString(par[1]), null);
			Operand2 = OptExprWrapper.FromExpr(Expr.FromString(par[3]), null);
			CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4]),bl.fname);
			CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5]),bl.fname);
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.IsSame(StmBase)">Check if the given command is \
		/// the same as the current instance.</para></summary>
		public override bool IsSame(StmBase stm)
		{
			if (!(stm is OperCallIf p))
				return false;
			return
				Operand1.IsSame(p.Operand1) && Operand2.IsSame(p.Operand2)
				&& compr == p.compr
				&& CalledBlock1.IsSame(p.CalledBlock1)
				&& CalledBlock2.IsSame(p.CalledBlock2);
		}

		internal Boolean comp_obj(Object o1, Object o2)
		{
			if (o1 is Double && o2 is Double)
				switch (compr)
				{
					case comprT.equ: 
						return ((Double)o1) == ((Double)o2);
					case comprT.less: 
						return ((Double)o1) < ((Double)o2);
					case comprT.more: 
						return ((Double)o1) > ((Double)o2);
					default:
						return false;
				}
			switch (compr)
			{
				case comprT.equ: 
					return StmBase.ObjToStr(o1) == StmBase.ObjToStr(o2);
				case comprT.less:
					return StmBase.ObjToStr(o1).CompareTo(StmBase.ObjToStr(o2)) < 0;
				case comprT.more: 
					return StmBase.ObjToStr(o1).CompareTo(StmBase.ObjToStr(o2)) > 0;
			}
			return false;
		}
		
		/// \~english
		/// <summary><para titleref="OperCallIf.OperCallIf(OptExprWrapper, OptExprWrapper, comprT, StmBlockRef, StmBlockRef, StmBlock)">Creates \
		/// a new instance of an operator. Used in optimisation proccesses.</para></summary>
		/// <remarks><para><b>Uses</b> OperCallIf.Operand1</para>
		/// <para><b>Uses</b> OperCallIf.Operand2</para></remarks>
		public OperCallIf(OptExprWrapper e1, OptExprWrapper e2, comprT compr, StmBlockRef CalledBlock1, StmBlockRef CalledBlock2, StmBlock bl)
		{
			InitOperCallIf();
			this.Operand1 = e1;
			this.Operand2 = e2;
			this.compr = compr;
			this.CalledBlock1 = CalledBlock1;
			this.CalledBlock2 = CalledBlock2;
			this.bl = bl;
			scr = bl.scr;
		}
		
		public StmBase Simplify(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, OptExprWrapper ne1, OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase, StmBase> optf)
		{
			if (
				prev_bls != null
				&& ne1.GetMain() is IOptLiteralExpr
				&& ne2.GetMain() is IOptLiteralExpr
			)
			{
				StmBlockRef calc_bl = comp_obj(ne1.GetMain().GetRes(),ne2.GetMain().GetRes()) ? nCalledBlock1 : nCalledBlock2;
				if (calc_bl is StaticStmBlockRef sbr && !scr.settings.jci_aggressive_unwrap)
				{
					return optf(
						new OperWrapedCall(sbr.bl, bl)
					);
				}
				else
				return optf(
					new OperCall(calc_bl, bl)
				);
			}
			if (
				Operand1 == ne1
				&& Operand2 == ne2
				&& CalledBlock1 == nCalledBlock1
				&& CalledBlock2 == nCalledBlock2
			)
				return this;
			return new OperCallIf(ne1, ne2, compr, nCalledBlock1, nCalledBlock2, bl);
		}
		
		/// \~english
		/// <summary><para titleref="OperCallIf.Optimize(IEnumerable<StmBlock>, HashSet<string>, HashSet<string>)">Checks the given command for exceptions and returns its' simplified version.</para></summary>
		/// <param name="nvn">Changeable set of names for number variables present \
		/// at program execution before this command is executed.</param>
		/// <param name="svn">Changeable set of names for string variables present \
		/// at program execution before this command is executed.</param>
		public override StmBase Optimize(System.Collections.Generic.IEnumerable<StmBlock> prev_bls, System.Collections.Generic.HashSet<string> nvn, System.Collections.Generic.HashSet<string> svn)
		{
			var t = new OptimizeCallContext(prev_bls, nvn, svn);
			return Simplify(
				t.prev_bls,
				Operand1.Optimize(t.VarNames, t.StaticVarNames), Operand2.Optimize(t.VarNames, t.StaticVarNames),
				CalledBlock1.Optimize(scr, t.VarNames,t.StaticVarNames),CalledBlock2.Optimize(scr, t.VarNames,t.StaticVarNames),
				t.OptimizeCallStatement
			);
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
			var t = new FinalOptimizeCallContext(prev_bls, nvn, svn, ovn);
			return Simplify(
				t.prev_bls,
				Operand1.FinalOptimize(t.VarNames, t.StaticVarNames, t.OuterVarNames), Operand2.FinalOptimize(t.VarNames, t.StaticVarNames, t.OuterVarNames),
				CalledBlock1.FinalOptimize(scr, t.VarNames,t.StaticVarNames,t.OuterVarNames),CalledBlock2.FinalOptimize(scr, t.VarNames,t.StaticVarNames,t.OuterVarNames),
				t.FinalOptimizeCallStatement
			);
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ReplaceVar(string,OptExprBase,string[],string[],string[])">Replaces variable name in the current instance \
		/// E.g. if state is "SetNum a 10" and the method was called with \
		/// arguments "a", "OptExprLit(5)", "targ", "vn1", "vn2", then at \
		/// exit state is "SetNum targ 5" and associated vn1, vn2 arrays are \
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
			return Simplify(null, 
				Operand1.ReplaceVar(vname, oe, envn, esvn, eovn), 
				Operand2.ReplaceVar(vname, oe, envn, esvn, eovn),
				CalledBlock1.ReplaceVar(vname,  oe, envn, esvn, eovn),
				CalledBlock2.ReplaceVar(vname,  oe, envn, esvn, eovn),
				a => a
			);
		}

		/// \~english
		/// <summary><para titleref="StmBase.GetAllExprs()">A method, that returns all expressions contained in the command</para></summary>
		/// <remarks><para><b>Uses</b> OperCallIf.Operand1</para>
		/// <para><b>Uses</b> OperCallIf.Operand2</para>
		/// <para><b>Uses</b> StmParser.StmBlockRef.GetAllExprs()</para>
		/// <para><b>Uses</b> StmParser.StmBlockRef.GetAllExprs()</para></remarks>
		public override System.Collections.Generic.IEnumerable<OptExprWrapper> GetAllExprs()
			=> CalledBlock1.GetAllExprs()
			.Concat(CalledBlock2.GetAllExprs())
			.Concat(new[] { Operand1 })
			.Concat(new[] { Operand2 });

		/// \~english
		/// <summary><para titleref="OperCallIf.Save(BinaryWriter)">Saves the current instance with a permitter BinaryWriter object.</para></summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_JMP);
			bw.Write((byte)JumpType.ST_CI);
			Operand1.Save(bw);
			bw.Write((byte)compr);
			Operand2.Save(bw);
			CalledBlock1.Save(bw);
			CalledBlock2.Save(bw);
		}
		
		/// \~english
		/// <summary><para titleref="OperCallIf.Load(BinaryReader, StmBlock[])">Loads the instance of an operator with a permitted BinaryReader object. Doesn't load base stm class.</para></summary>
		/// <param name="br">BinaryReader, with which we are loading the instance.</param>
		/// <param name="bls">StmBlock array, which initiated this process.</param>
		/// <exception cref="InvalidComprTException">Thrown when a the type of comparator is invalid.</exception>
		public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
		{
			OperCallIf result = new OperCallIf();
			result.Operand1 = OptExprWrapper.Load(br);
			byte compr = br.ReadByte();
			switch (compr)
			{
				case (byte)comprT.equ:
					result.compr = comprT.equ;
					break;
				case (byte)comprT.less:
					result.compr = comprT.less;
					break;
				case (byte)comprT.more:
					result.compr = comprT.more;
					break;
				default:
					throw new InvalidComprTException(compr);
			}
			result.Operand2 = OptExprWrapper.Load(br);
			result.CalledBlock1 = StmBlockRef.Load(br, bls);
			result.CalledBlock2 = StmBlockRef.Load(br, bls);
			return result;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.GetCalc()">Returns the actions that \
		/// are required in order to replicate the functionality of the current instance.</para></summary>
		/// <remarks><para><b>Uses</b> StmParser.StmBlockRef.GetCalc()</para>
		/// <para><b>Uses</b> StmParser.StmBlockRef.GetCalc()</para></remarks>
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			yield return CalledBlock1.GetCalc();
			yield return CalledBlock2.GetCalc();
			yield return Calc;
		}
		
		/// \~russian
		/// <summary>Получает сравнение в виде строки.</summary>
		/// <returns>Строка с представлением сравнения, используемого в данный момент.</returns>
		public
		string
		GetComprStr()
		{
			var cmp_str = "";
			switch (compr)
			{
				case comprT.less:
					cmp_str = "<";
					break;
				case comprT.equ:
					cmp_str = "=";
					break;
				case comprT.more:
					cmp_str = ">";
					break;
			}
			return cmp_str;
		}
		
		/// \~english
		/// <summary><para titleref="StmBase.ToString()">Converts the current instance to a string. An analog of <c>ToString</c> method from <c>object</c>.</para></summary>
		/// <remarks><para><b>Uses</b> OperCallIf.Operand1</para>
		/// <para><b>Uses</b> OperCallIf.GetComprStr</para>
		/// <para><b>Uses</b> OperCallIf.Operand2</para>
		/// <para><b>Uses</b> StmParser.StmBlockRef.ToString()</para>
		/// <para><b>Uses</b> StmParser.StmBlockRef.ToString()</para></remarks>
		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("CallIf ");
			sb.Append(Operand1.ToString());
			sb.Append(" ");
			sb.Append(GetComprStr());
			sb.Append(" ");
			sb.Append(Operand2.ToString());
			sb.Append(" ");
			sb.Append(CalledBlock1.ToString());
			sb.Append(" ");
			sb.Append(CalledBlock2.ToString());
			AddVarTypesComments(sb, new[] { Operand1, Operand2 }.Concat(CalledBlock1.GetAllExprs()).Concat(CalledBlock2.GetAllExprs()));
			return sb.ToString();
		}
		
		/// \~english
		/// <summary><para titleref="OperCallIf.OperCallIf()">Creates an empty instance of the operator. Should only be used internaly.</para></summary>
		protected internal
		OperCallIf()
			: base()
			=> InitOperCallIf();
	}
}
