using System.Collections.Generic;

namespace StmParser
{
	/// Statement families (first byte of a saved statement)
	public enum StmType { ST_EXPR = 1, ST_MOUSE = 2, ST_KEY = 3, ST_JMP = 5, ST_MISC = 6 }
	/// Jump family subtypes; +64 wrapped form, +128 constant form
	public enum JumpType { ST_JMP = 1, ST_JI = 2, ST_CALL = 3, ST_CI = 4, ST_RET = 5, ST_JMP_W = 65, ST_CALL_W = 67, ST_JMP_C = 129, ST_CALL_C = 131 }
	public enum comprT { equ = 1, less = 2, more = 3 }
	public enum VarAccessT { none, read_only, init_only, global }
	
	public delegate void OutputAction(string s);
	public delegate void StopNotifier();
	public delegate void SuspendedCallHandler();
	
	/// Calls: push the continuation and end their block
	public interface ICallOper { }
	/// Jumps
	public interface IJumpOper { }
	/// Jumps and calls
	public interface IJumpCallOper { }
	/// Statements that set the next block (end of a block's live code)
	public interface IContextJumpOper { }
	/// Statements that name other blocks
	public interface IFileRefStm
	{
		IEnumerable<StmBlockRef> GetRefs();
	}
}
