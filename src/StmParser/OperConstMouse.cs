using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
	// Common part of MouseD/MouseU/MouseP with a known button: act bit0 = down, bit1 = up
	public abstract class OperConstMouseBase : OperStmBase
	{
		public byte ButtonCode;
		
		[System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, uint dwExtraInfo);
		
		protected abstract int act { get; }
		protected abstract string name { get; }
		
		// MOUSEEVENTF_*DOWN of the button (UP = 2 * DOWN; 5 and 6 are XBUTTON1 and 2 in dwData); 0 = invalid code
		static uint DownFlag(int c)
		{
			switch(c)
			{
				case 1: return 2;
				case 2: return 8;
				case 4: return 32;
				case 5: return 128;
				case 6: return 128;
				default: return 0;
			}
		}
		
		internal void Calc(ExecutingContext ec)
		{
			uint b = DownFlag(ButtonCode);
			if(b == 0)
				throw new InvalidMouseKeyCodeException(scr, ButtonCode);
			mouse_event((uint)act * b, 0,0, ButtonCode > 4 ? ButtonCode - 4u : 0,0);
		}
		
		internal void CalcSuppr(ExecutingContext ec)
		{
			if(DownFlag(ButtonCode) == 0)
				throw new InvalidMouseKeyCodeException(scr, ButtonCode);
			var ks = ec.scr.SupprIO.ks;
			if((act & 1) == 1)
				ks[ButtonCode] = (byte)(128 | (~ks[ButtonCode] & 1));
			if((act & 2) == 2)
				ks[ButtonCode] = (byte)~(128 | (~ks[ButtonCode]));
		}
		
		protected OperConstMouseBase(byte code, StmBlock bl) : base()
		{
			this.ButtonCode = code;
			this.bl = bl;
			this.scr = bl.scr;
		}
		
		protected OperConstMouseBase() : base() {}
		
		public override bool IsSame(StmBase stm)
		{
			return stm != null && stm.GetType() == GetType() && ((OperConstMouseBase)stm).ButtonCode == ButtonCode;
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)StmType.ST_MOUSE);
			bw.Write((byte)(129 + act));
			bw.Write(ButtonCode);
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
			return string.Format("{0} {1} [Const]", name, ButtonCode);
		}
	}
	
	public sealed class OperConstMouseDown : OperConstMouseBase
	{
		protected override int act => 1;
		protected override string name => "MouseD";
		public OperConstMouseDown(byte code, StmBlock bl) : base(code, bl) {}
		protected internal OperConstMouseDown() : base() {}
		public static OperStmBase Load(BinaryReader br) => new OperConstMouseDown { ButtonCode = br.ReadByte() };
	}
	
	public sealed class OperConstMouseUp : OperConstMouseBase
	{
		protected override int act => 2;
		protected override string name => "MouseU";
		public OperConstMouseUp(byte code, StmBlock bl) : base(code, bl) {}
		protected internal OperConstMouseUp() : base() {}
		public static OperStmBase Load(BinaryReader br) => new OperConstMouseUp { ButtonCode = br.ReadByte() };
	}
	
	public sealed class OperConstMousePress : OperConstMouseBase
	{
		protected override int act => 3;
		protected override string name => "MouseP";
		public OperConstMousePress(byte code, StmBlock bl) : base(code, bl) {}
		protected internal OperConstMousePress() : base() {}
		public static OperStmBase Load(BinaryReader br) => new OperConstMousePress { ButtonCode = br.ReadByte() };
	}
}
