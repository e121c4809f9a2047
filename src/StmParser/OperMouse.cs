using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using ExprParser;

namespace StmParser
{
	public sealed class OperMouse : OperStmBase
	{
		public InputNValue ButtonCode;
		public InputNValue ActionFlags;
		
		[System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, uint dwExtraInfo);
		
		public void InitDefaults()
		{
		}
		
		internal void Calc(ExecutingContext ec)
		{
			uint b = 0, x = 0;
			switch(NumToInt(ButtonCode.res))
			{
				case 1: b = 2; break;
				case 2: b = 8; break;
				case 4: b = 32; break;
				case 5: b = 128; x = 1; break;
				case 6: b = 128; x = 2; break;
				default: throw new InvalidMouseKeyCodeException(scr, NumToInt(ButtonCode.res));
			}
			mouse_event((uint)((NumToInt(ActionFlags.res) & 3) * b), 0,0,x,0);
		}
		
		internal void CalcSuppr(ExecutingContext ec)
		{
			int i = NumToInt(ButtonCode.res), i2;
			switch(i)
			{
				case 1: case 2: case 4: case 5: case 6:
					i2 = NumToInt(ActionFlags.res);
					if((i2 & 1) == 1)
						ec.scr.SupprIO.ks[i] = (byte)(128 | (~ec.scr.SupprIO.ks[i] & 1));
					if((i2 & 2) == 2)
						ec.scr.SupprIO.ks[i] = (byte)~(128 | (~ec.scr.SupprIO.ks[i]));
					break;
				default:
					throw new InvalidMouseKeyCodeException(scr, i);
			}
		}
		
		public OperMouse(StmBlock bl, string[] par) : base()
		{
			InitDefaults();
			if(par.Length < 3)
				throw new InsufficientStmParamCount(bl.scr, 3,par);
			ButtonCode = new DInputNValue(par[1]);
			ActionFlags = new DInputNValue(par[2]);
		}
		
		public OperMouse(InputNValue kk, InputNValue dp, StmBlock bl) : base()
		{
			InitDefaults();
			this.ButtonCode = kk;
			this.ActionFlags = dp;
			this.bl = bl;
			this.scr = bl.scr;
		}
		
		protected internal OperMouse() : base()
		{
			InitDefaults();
		}
		
		public override bool IsSame(StmBase stm)
		{
			var ot = stm as OperMouse;
			if(ot == null)
				return false;
			bool b = ButtonCode.IsSame(ot.ButtonCode);
			b &= ActionFlags.IsSame(ot.ActionFlags);
			return b;
		}
		
		public StmBase Simplify(InputNValue nkk, InputNValue ndp, Func<StmBase,StmBase> optf)
		{
			StmBase ret;
			var sdp = ndp as SInputNValue;
			if(sdp != null)
			{
				int dnm = NumToInt( sdp.res) & 3;
				switch(dnm)
				{
					case 0: ret = null; break;
					case 1: ret = optf(new OperMouseDown(nkk, bl)); break;
					case 2: ret = optf(new OperMouseUp(nkk, bl)); break;
					case 3: ret = optf(new OperMousePress(nkk, bl)); break;
					default: ret = null; break;
				}
			}
			else if(ButtonCode == nkk && ActionFlags == ndp)
				ret = this;
			else
				ret = new OperMouse(nkk, ndp, bl);
			return ret;
		}
		
		public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
		{
			return Simplify(ButtonCode.Optimize(nvn, svn), ActionFlags.Optimize(nvn, svn), f=>f.Optimize(prev_bls, nvn, svn));
		}
		
		public override StmBase FinalOptimize
		(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return Simplify(ButtonCode.FinalOptimize(nvn, svn, ovn), ActionFlags.FinalOptimize(nvn, svn, ovn), f=>f.FinalOptimize(prev_bls, nvn, svn, ovn));
		}
		
		public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			return Simplify(ButtonCode.ReplaceVar(vname, oe, envn, esvn, eovn), ActionFlags.ReplaceVar(vname, oe, envn, esvn, eovn), a=>a);
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return ButtonCode.GetAllExprs().Concat(ActionFlags.GetAllExprs());
		}
		
		public override void Save(System.IO.BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_MOUSE);
			bw.Write((byte)1);
			ButtonCode.Save(bw);
			ActionFlags.Save(bw);
		}
		
		public static OperStmBase Load(BinaryReader br)
		{
			var ret = new OperMouse();
			ret.ButtonCode = InputNValue.Load(br);
			ret.ActionFlags = InputNValue.Load(br);
			return ret;
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
			{
				ButtonCode.GetCalc(),
				ActionFlags.GetCalc(),
				scr.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
			};
		}
		
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Mouse ");
			sb.Append(ButtonCode.ToString());
			sb.Append(" ");
			sb.Append(ActionFlags.ToString());
			AddVarTypesComments(sb, ButtonCode.GetAllExprs().Concat(ActionFlags.GetAllExprs()));
			return sb.ToString();
		}
	}

    public sealed class OperConstMousePos : OperStmBase
    {
        public int x;
        public int y;

        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void SetCursorPos(int x, int y);

        public void InitDefaults()
        {
        }

        internal void Calc(ExecutingContext ec)
        {
            SetCursorPos(x, y);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.scr.SupprIO.mX = x;
            ec.scr.SupprIO.mY = y;
        }

        public OperConstMousePos(int x, int y, StmBlock bl) : base()
        {
            InitDefaults();
            this.x = x;
            this.y = y;
            this.bl = bl;
            this.scr = bl.scr;
        }

        protected internal OperConstMousePos() : base()
        {
            InitDefaults();
        }

        public override bool IsSame(StmBase stm)
        {
            var ot = stm as OperConstMousePos;
            if(ot == null)
                return false;
            bool b = x == ot.x && y == ot.y;
            return b;
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_KEY);
            bw.Write((byte)129);
            bw.Write(x);
            bw.Write(y);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var ret = new OperConstMousePos();
            ret.x = br.ReadInt32();
            ret.y = br.ReadInt32();
            return ret;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                scr.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return string.Format("MousePos {0} {1} [Const]", x, y);
        }
    }
}
