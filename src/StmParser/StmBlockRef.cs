using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
	/// \~english
	/// <summary>Reference to a block: static (resolved) or dynamic (a label string expression).
	/// Equals is not overridden: Script.Optimize compares references by identity.</summary>
	public abstract class StmBlockRef
	{
		public abstract StmBlock GetBlock(Script scr);
		public abstract StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn);
		public abstract StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);
		public abstract StmBlockRef ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn);
		public abstract IEnumerable<OptExprWrapper> GetAllExprs();
		public abstract Action<ExecutingContext> GetCalc();
		public abstract bool IsSame(StmBlockRef r);
		public abstract void Save(BinaryWriter bw);
		
		// byte 1 + int id (-1 = null) | byte 2 + InputSValue
		public static StmBlockRef Load(BinaryReader br, StmBlock[] bls)
		{
			var t = br.ReadByte();
			switch (t)
			{
				case 1:
					int id = br.ReadInt32();
					if (id == -1) return new StaticStmBlockRef(null);
					if (id < 0 || id >= bls.Length) throw new InvalidStmBlIdException(id, bls.Length);
					return new StaticStmBlockRef(bls[id]);
				case 2:
					return new DynamicStmBlockRef(InputSValue.Load(br), null);
				default:
					throw new InvalidDataException($"Invalid block reference kind {t} in compiled script");
			}
		}
	}
	
	public sealed class StaticStmBlockRef : StmBlockRef
	{
		/// <summary>Target block; null = no block (return / no call).</summary>
		public StmBlock bl;
		
		public StaticStmBlockRef(StmBlock bl) { this.bl = bl; }
		
		public override StmBlock GetBlock(Script scr) => bl;
		public override StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn) => this;
		public override StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => this;
		public override StmBlockRef ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn) => this;
		public override IEnumerable<OptExprWrapper> GetAllExprs() => new OptExprWrapper[0];
		public override Action<ExecutingContext> GetCalc() => DInputNValue.Nop;
		public override bool IsSame(StmBlockRef r) => r is StaticStmBlockRef s && s.bl == bl;
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			if (bl != null) bl.SaveId(bw); else bw.Write(-1);
		}
		// The label as a string literal, its file relative to the main folder
		public override string ToString()
			=> bl == null ? "\"\"" : new SInputSValue(Script.GetRelativePath(bl.scr.main_path, bl.fname) + bl.lbl).ToString();
	}
	
	public sealed class DynamicStmBlockRef : StmBlockRef
	{
		public InputSValue s;
		/// <summary>File of the referencing statement: labels without a file part are looked up there.</summary>
		public string fname;
		
		public DynamicStmBlockRef(InputSValue s, string fname)
		{
			this.s = s;
			this.fname = fname;
		}
		
		// "file#label" → full file path and label ("#" when there is no '#')
		void Split(string L, out string file, out string lbl)
		{
			int i = L.IndexOf('#');
			string f = i < 0 ? L : L.Substring(0, i);
			lbl = i < 0 ? "#" : L.Substring(i);
			file = f == "" ? fname : Path.GetFullPath(fname == null ? f : Script.CombinePaths(Path.GetDirectoryName(fname), f));
		}
		
		static bool FileLoaded(Script scr, string file) => scr.bls.Values.Any(b => b.fname == file);
		
		public override StmBlock GetBlock(Script scr)
		{
			string L = s.res;
			if (L == "") return null;
			Split(L, out var file, out var lbl);
			if (scr.bls.TryGetValue(file + lbl, out var b)) return b;
			throw new LabelNotFoundException(scr, L);
		}
		
		// Constant label: resolve it now; otherwise stay dynamic
		StmBlockRef Simplify(Script scr, InputSValue ns)
		{
			if (ns is SInputSValue)
			{
				if (ns.res == "") return new StaticStmBlockRef(null);
				Split(ns.res, out var file, out var lbl);
				if (scr.bls.TryGetValue(file + lbl, out var b)) return new StaticStmBlockRef(b);
				if (FileLoaded(scr, file)) throw new LabelNotFoundException(scr, ns.res);
			}
			return ns.IsSame(s) ? this : new DynamicStmBlockRef(ns, fname);
		}
		
		public override StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn) => Simplify(scr, s.Optimize(nvn, svn));
		public override StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => Simplify(scr, s.FinalOptimize(nvn, svn, ovn));
		public override StmBlockRef ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			var ns = s.ReplaceVar(vname, oe, envn, esvn, eovn);
			return ns.IsSame(s) ? this : new DynamicStmBlockRef(ns, fname);
		}
		
		/// <summary>Reads the file that a constant label names (e.g. "lib.sac#f") unless it is loaded already.</summary>
		public void LoadConstFile(Script scr)
		{
			var ns = s.Optimize(new HashSet<string>(), new HashSet<string>());
			if (!(ns is SInputSValue) || ns.res == "" || ns.res.StartsWith("#")) return;
			Split(ns.res, out var file, out _);
			if (!FileLoaded(scr, file)) scr.ReadFile(null, file);
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs() => s.GetAllExprs();
		public override Action<ExecutingContext> GetCalc() => s.GetCalc();
		public override bool IsSame(StmBlockRef r) => r is DynamicStmBlockRef d && d.fname == fname && s.IsSame(d.s);
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)2);
			s.Save(bw);
		}
		public override string ToString() => s.ToString();
	}
}
