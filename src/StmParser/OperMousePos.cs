using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using ExprParser;

namespace StmParser
{
	public sealed class OperMousePos : OperStmBase
	{
		public InputNValue x;
		public InputNValue y;
		
		internal void Calc(ExecutingContext ec)
		{
			OperConstMousePos.SetCursorPos(NumToInt(x.res), NumToInt(y.res));
		}
		
		internal void CalcSuppr(ExecutingContext ec)
		{
			ec.scr.SupprIO.mX = NumToInt(x.res);
			ec.scr.SupprIO.mY = NumToInt(y.res);
		}
		
		public OperMousePos(StmBlock bl, string[] par) : base()
		{
			if(par.Length < 3)
				throw new InsufficientStmParamCount(bl.scr, 3, par);
			x = new DInputNValue(par[1]);
			y = new DInputNValue(par[2]);
		}
		
		public OperMousePos(InputNValue x, InputNValue y, StmBlock bl) : base()
		{
			this.x = x;
			this.y = y;
			this.bl = bl;
			this.scr = bl.scr;
		}
		
		protected internal OperMousePos() : base() {}
		
		public override bool IsSame(StmBase stm)
		{
			var ot = stm as OperMousePos;
			return ot != null && x.IsSame(ot.x) && y.IsSame(ot.y);
		}
		
		public StmBase Simplify(InputNValue nx, InputNValue ny)
		{
			if(nx is SInputNValue && ny is SInputNValue)
				return new OperConstMousePos(NumToInt(nx.res), NumToInt(ny.res), bl);
			if(x == nx && y == ny)
				return this;
			return new OperMousePos(nx, ny, bl);
		}
		
		public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
		{
			return Simplify(x.Optimize(nvn, svn), y.Optimize(nvn, svn));
		}
		
		public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return Simplify(x.FinalOptimize(nvn, svn, ovn), y.FinalOptimize(nvn, svn, ovn));
		}
		
		public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			return Simplify(x.ReplaceVar(vname, oe, envn, esvn, eovn), y.ReplaceVar(vname, oe, envn, esvn, eovn));
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return x.GetAllExprs().Concat(y.GetAllExprs());
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_KEY);
			bw.Write((byte)1);
			x.Save(bw);
			y.Save(bw);
		}
		
		public static OperStmBase Load(BinaryReader br)
		{
			var ret = new OperMousePos();
			ret.x = InputNValue.Load(br);
			ret.y = InputNValue.Load(br);
			return ret;
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
			{
				x.GetCalc(),
				y.GetCalc(),
				scr.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
			};
		}
		
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("MousePos ");
			sb.Append(x.ToString());
			sb.Append(" ");
			sb.Append(y.ToString());
			AddVarTypesComments(sb, GetAllExprs());
			return sb.ToString();
		}
	}
}
