using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using ExprParser;

namespace StmParser
{
	public sealed class OperGetKey : OperStmBase
	{
		public InputNValue KeyCode;
		public string vname;
		
		public void InitDefaults()
		{
			if(string.IsNullOrEmpty(vname))
				vname = "";
		}
		
		// Key code as a byte (virtual key codes are 0..255)
		byte Key(double v)
		{
			int k = NumToInt(v);
			if(k < 0 || k > 255)
				throw new InvalidKeyCodeException(scr, k);
			return (byte)k;
		}
		
		internal void Calc(ExecutingContext ec)
		{
			ec.SetVar(vname, (OperConstGetKey.GetKeyState(Key(KeyCode.res)) & 128) == 0 ? 0d : 1d);
		}
		
		internal void CalcSuppr(ExecutingContext ec)
		{
			ec.SetVar(vname, (ec.scr.SupprIO.ks[Key(KeyCode.res)] & 128) == 0 ? 0d : 1d);
		}
		
		public OperGetKey(StmBlock bl, string[] par) : base()
		{
			InitDefaults();
			if(par.Length < 3)
				throw new InsufficientStmParamCount(bl.scr, 3, par);
			KeyCode = new DInputNValue(par[1]);
			vname = par[2];
		}
		
		public OperGetKey(InputNValue kk, string vname, StmBlock bl) : base()
		{
			InitDefaults();
			this.KeyCode = kk;
			this.vname = vname;
			this.bl = bl;
			this.scr = bl.scr;
		}
		
		protected internal OperGetKey() : base()
		{
			InitDefaults();
		}
		
		public override bool IsSame(StmBase stm)
		{
			var ot = stm as OperGetKey;
			return ot != null && vname == ot.vname && KeyCode.IsSame(ot.KeyCode);
		}
		
		public override void CheckSngDef()
		{
			scr.CheckCanOverride(vname, bl.fname);
		}
		
		public StmBase Simplify(InputNValue nkk)
		{
			if(nkk is SInputNValue)
				return new OperConstGetKey(Key(nkk.res), vname, bl);
			return KeyCode == nkk ? this : new OperGetKey(nkk, vname, bl);
		}
		
		// The key is read first, then vname holds a number
		StmBase SetTypes(StmBase ret, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			nvn.Add(vname);
			svn.Remove(vname);
			if(ovn != null)
				ovn.Remove(vname);
			return ret;
		}
		
		public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
		{
			return SetTypes(Simplify(KeyCode.Optimize(nvn, svn)), nvn, svn, null);
		}
		
		public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return SetTypes(Simplify(KeyCode.FinalOptimize(nvn, svn, ovn)), nvn, svn, ovn);
		}
		
		public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			return Simplify(KeyCode.ReplaceVar(vname, oe, envn, esvn, eovn));
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return KeyCode.GetAllExprs();
		}
		
		public override bool DoesRewriteVar(string vn)
		{
			return vname == vn;
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_KEY);
			bw.Write((byte)2);
			KeyCode.Save(bw);
			bw.Write(vname);
		}
		
		public static OperStmBase Load(BinaryReader br)
		{
			var ret = new OperGetKey();
			ret.KeyCode = InputNValue.Load(br);
			ret.vname = br.ReadString();
			return ret;
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
			{
				KeyCode.GetCalc(),
				scr.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
			};
		}
		
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("GetKey ");
			sb.Append(KeyCode.ToString());
			sb.Append(" ");
			sb.Append(vname);
			AddVarTypesComments(sb, KeyCode.GetAllExprs());
			return sb.ToString();
		}
	}
}
