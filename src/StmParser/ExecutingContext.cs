using System.Collections.Generic;

namespace StmParser
{
	/// \~english
	/// <summary>State of one run of a script: current/next block, variables, call stack.</summary>
	public sealed class ExecutingContext
	{
		public Script scr;
		/// Block being run and the block to run after it (jumps and calls overwrite next)
		public StmBlock curr, next;
		public Dictionary<string, double> nvs = new Dictionary<string, double>();
		public Dictionary<string, string> svs = new Dictionary<string, string>();
		/// Return blocks of the pending calls
		readonly Stack<StmBlock> calls = new Stack<StmBlock>();
		readonly int max_depth;
		
		public ExecutingContext(Script scr, StmBlock entry, int max_depth)
		{
			this.scr = scr;
			curr = entry;
			this.max_depth = max_depth;
		}
		
		/// Pushes the block a call returns to
		public void Push(StmBlock b)
		{
			if (calls.Count >= max_depth) throw new CallStackOverflowException(scr, max_depth);
			calls.Push(b);
		}
		
		/// double or string sets the variable, null removes it
		public void SetVar(string vn, object v)
		{
			nvs.Remove(vn);
			svs.Remove(vn);
			if (v is double d) nvs[vn] = d;
			else if (v is string s) svs[vn] = s;
		}
		
		/// Runs curr; then moves to next, or returns from the pending calls. False when the script has ended
		public bool ExecuteNext()
		{
			if (curr == null) return false;
			next = curr.next;
			if (curr.acts == null) curr.Seal();
			foreach (var a in curr.acts) a(this);
			curr = next;
			while (curr == null && calls.Count > 0) curr = calls.Pop();
			return curr != null;
		}
	}
}
