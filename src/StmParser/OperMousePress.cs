using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using ExprParser;

namespace StmParser
{
	public sealed class OperMousePress : OperStmBase
	{
		public InputNValue ButtonCode;
		
		[System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, uint dwExtraInfo);
		
		public void InitDefaults()
		{
		}
		
		internal void Calc(ExecutingContext ec)
		{
			switch(NumToInt(ButtonCode.res))
			{
				case 1:
					mouse_event(6,0,0,0,0);
					break;
				case 2:
					mouse_event(24,0,0,0,0);
					break;
				case 4:
					mouse_event(96,0,0,0,0);
					break;
				case 5:
					mouse_event(384,0,0,1,0);
					break;
				case 6:
					mouse_event(384,0,0,2,0);
					break;
				default:
					throw new InvalidMouseKeyCodeException(ec.scr, NumToInt(ButtonCode.res));
			}
		}
		
		internal void CalcSuppr(ExecutingContext ec)
		{
			int i = NumToInt(ButtonCode.res);
			switch(i)
			{
				case 1: case 2: case 4: case 5: case 6:
					ec.scr.SupprIO.ks[i] = (byte)(1 & ~ec.scr.SupprIO.ks[i]);
					break;
				default:
					throw new InvalidMouseKeyCodeException(scr, i);
			}
		}
		
		public OperMousePress(StmBlock bl, string[] par) : base()
		{
			InitDefaults();
			if(par.Length < 2)
				throw new InsufficientStmParamCount(bl.scr, 2,par);
			ButtonCode = new DInputNValue(par[1]);
		}
		
		public OperMousePress(InputNValue kk, StmBlock bl) : base()
		{
			InitDefaults();
			this.ButtonCode = kk;
			this.bl = bl;
			this.scr = bl.scr;
		}
		
		protected internal OperMousePress() : base()
		{
			InitDefaults();
		}
		
		public override bool IsSame(StmBase stm)
		{
			var ot = stm as OperMousePress;
			if(ot == null)
				return false;
			bool b = ButtonCode.IsSame(ot.ButtonCode);
			return b;
		}
		
		public StmBase Simplify(InputNValue nkk)
		{
			StmBase ret;
			var skk = nkk as SInputNValue;
			if(skk != null)
			{
				int code = NumToInt( skk.res);
				switch(code)
				{
					case 1: case 2: case 4: case 5: case 6:
						ret = new OperConstMousePress((byte)code, bl);
						break;
					default:
						throw new InvalidMouseKeyCodeException(scr, code);
				}
			}
			else if(ButtonCode == nkk)
				ret = this;
			else
				ret = new OperMousePress(nkk, bl);
			return ret;
		}
		
		public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
		{
			return Simplify(ButtonCode.Optimize(nvn, svn));
		}
		
		public override StmBase FinalOptimize
		(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return Simplify(ButtonCode.FinalOptimize(nvn, svn, ovn));
		}
		
		public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			return Simplify(ButtonCode.ReplaceVar(vname, oe, envn, esvn, eovn));
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return ButtonCode.GetAllExprs();
		}
		
		public override void Save(System.IO.BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_MOUSE);
			bw.Write((byte)4);
			ButtonCode.Save(bw);
		}
		
		public static OperStmBase Load(BinaryReader br)
		{
			var ret = new OperMousePress();
			ret.ButtonCode = InputNValue.Load(br);
			return ret;
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
			{
				ButtonCode.GetCalc(),
				scr.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
			};
		}
		
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("MouseP ");
			sb.Append(ButtonCode.ToString());
			AddVarTypesComments(sb, ButtonCode.GetAllExprs());
			return sb.ToString();
		}
	}
}
