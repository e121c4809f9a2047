using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StmParser
{
	/// \~english
	/// <summary>A labelled block of statements ("#", "#name") or the unlabelled ("") continuation after a call.
	/// A block owns the unlabelled continuation blocks that follow it: ToString, Save/Load, Seal and GetAllFRefs cover them.</summary>
	public sealed class StmBlock
	{
		public List<StmBase> stms = new List<StmBase>();
		public string lbl = "", fname = "";
		/// Fall-through successor, continuation after a call, or null (= return)
		public StmBlock next;
		public Script scr;
		public bool StartPos;
		/// Sealed actions of stms, run by ExecutingContext
		internal Action<ExecutingContext>[] acts;
		
		public StmBlock(Script scr) { this.scr = scr; }
		
		/// This block and the unlabelled continuation blocks it owns
		internal IEnumerable<StmBlock> Chain()
		{
			var b = this;
			do { yield return b; b = b.next; }
			while (b != null && b.lbl == "");
		}
		
		/// Caches the actions of this block and of its continuation blocks
		public void Seal()
		{
			foreach (var b in Chain())
				b.acts = b.stms.Where(s => s != null).SelectMany(s => s.GetCalc()).Where(a => a != null).ToArray();
		}
		
		/// Refs of the statements of the chain, plus the labelled block the chain falls through to
		public IEnumerable<StmBlockRef> GetAllFRefs()
		{
			var ch = Chain().ToList();
			var res = ch.SelectMany(b => b.stms).OfType<IFileRefStm>().SelectMany(s => s.GetRefs());
			var last = ch[ch.Count - 1].next;
			return last == null ? res : res.Concat(new[] { new StaticStmBlockRef(last) });
		}
		
		/// Index of this block in scr.bls.Values
		public void SaveId(BinaryWriter bw) => bw.Write(Array.IndexOf(scr.bls.Values.ToArray(), this));
		
		/// bool StartPos, int count, statements, next: byte 0 (null) | 1 + id | 2 + inline continuation
		public void Save(BinaryWriter bw)
		{
			bw.Write(StartPos);
			bw.Write(stms.Count);
			foreach (var s in stms) s.Save(bw);
			if (next == null) bw.Write((byte)0);
			else if (next.lbl != "") { bw.Write((byte)1); next.SaveId(bw); }
			else { bw.Write((byte)2); next.Save(bw); }
		}
		
		/// Reads what Save wrote; fname and lbl are set before
		public void Load(BinaryReader br, StmBlock[] bls)
		{
			StartPos = br.ReadBoolean();
			int n = br.ReadInt32();
			stms = new List<StmBase>();
			for (int i = 0; i < n; i++) {
				var s = StmBase.Load(br, bls);
				s.bl = this;
				s.scr = scr;
				if (s is IFileRefStm f)
					foreach (var d in f.GetRefs().OfType<DynamicStmBlockRef>()) d.fname = fname;
				stms.Add(s);
			}
			byte nk = br.ReadByte();
			switch (nk) {
				case 0: next = null; break;
				case 1:
					int id = br.ReadInt32();
					if (id < -1 || id >= bls.Length) throw new InvalidStmBlIdException(id, bls.Length);
					next = id == -1 ? null : bls[id];
					break;
				case 2:
					next = new StmBlock(scr) { fname = fname, lbl = "" };
					next.Load(br, bls);
					break;
				default: throw new InvalidDataException("Invalid next block kind " + nk + " in precompiled script");
			}
		}
		
		/// Statements of the chain, one per line (the label is printed by Script)
		public override string ToString() => string.Join("\n", Chain().SelectMany(b => b.stms));
	}
}
