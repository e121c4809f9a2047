using System;
using System.Collections.Generic;
using System.IO;

using ExprParser;

namespace StmParser
{
	public sealed class OperConstGetKey : OperStmBase
	{
		public byte KeyCode;
		public string vname;
		
		[System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern byte GetKeyState(byte nVirtKey);
		
		public void InitDefaults()
		{
			if(string.IsNullOrEmpty(vname))
				vname = "";
		}
		
		internal void Calc(ExecutingContext ec)
		{
			ec.SetVar(vname, (GetKeyState(KeyCode) & 128) == 0 ? 0d : 1d);
		}
		
		internal void CalcSuppr(ExecutingContext ec)
		{
			ec.SetVar(vname, (ec.scr.SupprIO.ks[KeyCode] & 128) == 0 ? 0d : 1d);
		}

		public OperConstGetKey(byte kk, string vname, StmBlock bl) : base()
		{
			InitDefaults();
			this.KeyCode = kk;
			this.vname = vname;
			this.bl = bl;
			this.scr = bl.scr;
		}
		
		protected internal OperConstGetKey() : base()
		{
			InitDefaults();
		}
		
		public override bool IsSame(StmBase stm)
		{
			var ot = stm as OperConstGetKey;
			if(ot == null)
				return false;
			bool b = KeyCode == ot.KeyCode;
			b &= vname == ot.vname;
			return b;
		}
		
		public override void CheckSngDef()
		{
			scr.CheckCanOverride(vname, bl.fname);
		}
		
		public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			nvn.Add(vname);
			svn.Remove(vname);
			if(ovn != null)
				ovn.Remove(vname);
			return this;
		}
		
		public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
		{
			return Simplify(nvn, svn, null);
		}
		
		public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return Simplify(nvn, svn, ovn);
		}
		
		public override bool DoesRewriteVar(string vn)
		{
			return vname == vn;
		}
		
		public override void Save(System.IO.BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_KEY);
			bw.Write((byte)130);
			bw.Write(KeyCode);
			bw.Write(vname);
		}
		
		public static OperStmBase Load(BinaryReader br)
		{
			var ret = new OperConstGetKey();
			ret.KeyCode = br.ReadByte();
			ret.vname = br.ReadString();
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
			return string.Format("GetKey {0} {1} [Const]", KeyCode, vname);
		}
	}
}
