using System.Collections.Generic;

namespace MiscData
{
	/// \~english
	/// <summary>Settings of a script. A struct: call <c>SetDefaults()</c> first.</summary>
	public struct ExecParams
	{
		// Simulate input/output in SuppressedIOData instead of the real devices
		public bool SupprIO;
		// Library mode: keep constants, do not execute
		public bool lib_mode;
		// Fold constant JumpIf/CallIf to plain jumps/calls instead of wrapped ones
		public bool jci_aggressive_unwrap;
		// Most statements a block may hold after optimization
		public int max_block_size;
		
		public void SetDefaults()
		{
			SupprIO = false;
			lib_mode = false;
			max_block_size = 1000;
			jci_aggressive_unwrap = false;
		}
	}
	
	/// \~english
	/// <summary>Simulated devices: key/button states (bit 128 = down, bit 1 = toggle) and the cursor position.</summary>
	public class SuppressedIOData
	{
		public byte[] ks = new byte[256];
		public int mX, mY;
	}
	
	public static class MiscData
	{
		public static Dictionary<K, V> ToDictionary<K, V>(Dictionary<K, V> d) => new Dictionary<K, V>(d);
	}
}
