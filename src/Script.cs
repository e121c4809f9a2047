/*
 * Holds a whole script as labelled statement blocks, keyed by file path plus label. It builds them
 * by parsing text files or by loading a precompiled binary stream, then optimizes them and runs
 * them from an entry label. ReadFile splits text into blocks at label lines and after call
 * statements, and links fall-through blocks through next. It sends files that carry the
 * precompiled signature to LoadAdd instead. Global constants and variables sit in three
 * dictionaries shared by the loaders, the declaration checks and the optimizer, which inlines the
 * constants. SaveContent and LoadContent write and read the same binary layout, so their field
 * order must stay in step.
 */
using ExprParser;
using MiscData;
using StmParser;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace StmParser
{
	public sealed class Script
	{
		// Инициализаторы
		public void Initialize()
		{
			// Path fields are only normalized from null to empty, so values set before a repeated
			// call survive, while every collection is replaced with an empty one.
			if (string.IsNullOrEmpty(read_start_lbl_name)) read_start_lbl_name = "";
			if (string.IsNullOrEmpty(main_path)) main_path = "";
			start_pos_def = false;
			settings.SetDefaults();
			LoadedFiles = new HashSet<string>();
			bls = new Dictionary<string, StmBlock>();
			SngDefConsts = new Dictionary<string, object>();
			SngDefNums = new Dictionary<string, Tuple<bool, string>>();
			SngDefStrs = new Dictionary<string, Tuple<bool, string>>();
		}
		
		// Подключение готового скрипта из потока
		public static Script LoadNew(string virtual_path, Stream str, ExecParams ep)
		{
			// Builds a script from a serialized stream without reading text files; main_path is
			// the directory of virtual_path after any '#label' suffix is dropped, e.g.
			// "/s/main.txt#go" gives "/s".
			Script scr = new Script();
			scr.settings = ep;
			if (ep.SupprIO) scr.SupprIO = new SuppressedIOData();
			
			scr.read_start_lbl_name = virtual_path;
			if (scr.read_start_lbl_name.Contains("#")) {
				scr.main_path = scr.read_start_lbl_name.Remove(scr.read_start_lbl_name.IndexOf('#'));
			}
			else scr.main_path = scr.read_start_lbl_name;
			scr.main_path = Path.GetDirectoryName(scr.main_path);
			
			BinaryReader br = new BinaryReader(str);
			// Skips the leading flag, which is false from Serialize or true from SaveLib; LoadNew
			// accepts either, unlike LoadAdd.
			br.ReadBoolean();
			
			scr.LoadContent(virtual_path, br);
			scr.Optimize();
			
			return scr;
		}
		protected internal Script() { Initialize(); }
		
		static Script() { nfi = new NumberFormatInfo(); }
		
		// Печать
		public override string ToString()
		{
			// Groups blocks by source file, heads each group with its path relative to main_path
			// and prints each block after its label.
			var sb = new StringBuilder();
			var files = bls.Values.GroupBy(a => a.fname);
			foreach (var ls in files) {
				sb.Append(String.Format(" (file {0})",GetRelativePath(main_path,ls.Key)));
				sb.Append("\n");
				foreach (var l in ls) {
					sb.Append(l.lbl);
					sb.Append("\n");
					sb.Append(l.ToString());
					sb.Append("\n");
				}
			}
			return sb.ToString();
		}
		// Полное имя начального файла
		public string read_start_lbl_name;
		// Путь к папке начального файла
		internal string main_path;
		/// <summary>
		/// BasePath and MainPath both read and write main_path directly.
		/// </summary>
		protected internal string BasePath { get { return main_path; } set { main_path = value; } }
		public string MainPath { get { return main_path; } set { main_path = value; } }
		
		// Статус указания стартовой позиции
		public bool start_pos_def;
		
		// Прочие параметры
		public ExecParams settings;
		
		// Модуль связи с пользовательским интерфейсом
		public SuppressedIOData SupprIO;
		
		// Делегат вывода
		public OutputAction otp;
		// Делегат вызова функции обратного вызова
		public SuspendedCallHandler susp_called;
		// Делегат прекращения выполнения скрипта
		public StopNotifier stoped;
		
		internal static NumberFormatInfo nfi;
		// Список подключённых файлов
		public HashSet<string> LoadedFiles;
		// Словарь которым перемещаются по скрипту
		public Dictionary<string, StmBlock> bls;
		
		// Глобальные переменные, объявленные перед выполнением
		// Константы
		public Dictionary<string, object> SngDefConsts;
		// Числа
		public Dictionary<string, Tuple<bool, string>> SngDefNums;
		protected internal string GetBlockFileName(StmBlock a)
		{
			return a.fname;
		}
		// Строки
		public Dictionary<string, Tuple<bool, string>> SngDefStrs;
		
		internal static char[] ScanDelimiters;
		internal static char[] ExprDelimiters;
		internal static char[] OperatorChars;
		internal static char[] QuoteChars;
		internal static char[] CommentChars;
		internal static char[] TabChars;
		public static char[] KeywordSeparators;
		public static char[] NumberChars;
		public static char[] BracketChars;
		public static char[] ArgumentSeparators;
		public static char[] WhitespaceChars;
		public static char[] LabelChars;
		public static char[] PathSeparators;
		public static char[] ParenChars;
		public static char[] TrailingChars;
		
		/// <summary> Объединение путей </summary>
		/// <param name="p1">Путь папки</param>
		/// <param name="p2">Путь файла или папки</param>
		/// <returns>Если второй путь относительный, то возвращает объединение путей</returns>
		/// <returns>Если второй путь полный, то возвращает его</returns>
		internal static string CombinePaths(string p1, string p2)
		{
			// Each leading ".." plus separator (three characters) moves p1 up one directory; with
			// '/' as separator, p1 "/a/b" and p2 "../c.txt" become "/a" and "c.txt", combined into
			// "/a/c.txt".
			while (p2.StartsWith(".." + Path.DirectorySeparatorChar)) {
				p1 = Path.GetDirectoryName(p1);
				p2 = p2.Remove(0, 3);
			}
			return Path.Combine(p1, p2);
		}
		
		protected internal static bool IsEqualPair(Tuple<string, string> a)
		{
			// Serves as the TakeWhile predicate in GetRelativePath to count shared leading path
			// segments.
			return a.Item1 == a.Item2;
		}
		
		/// <summary>Относительный путь от части папки к файлу</summary>
		/// <param name="p1">Путь папки</param>
		/// <param name="p2">Путь файла или папки</param>
		/// <returns>Относительный путь от p1 к p2</returns>
		internal static string GetRelativePath(string p1, string p2)
		{
			var sb = new StringBuilder();
			
			var s1 = p1.Split(Path.DirectorySeparatorChar);
			var s2 = p2.Split(Path.DirectorySeparatorChar);
			// fst is the number of leading pairs, built by ZipTuple from both segment arrays, that
			// IsEqualPair accepts.
			int fst = PABCSystem_implementation______.PABCSystem_implementation______.ZipTuple<string, string>(s1, s2).TakeWhile(IsEqualPair).Count();
			
			// With '/', p1 "/s/a" and p2 "/s/b/f.txt" split into ["","s","a"] and
			// ["","s","b","f.txt"]; fst is 2, so one "../" is added for "a", then "b/" and
			// "f.txt/", giving "../b/f.txt" after the trim below.
			for (int i = 1; i <= s1.Length - fst; i++) sb.Append(".." + Path.DirectorySeparatorChar);
			
			foreach (var el in s2.Skip(fst)) {
				sb.Append(el);
				sb.Append(Path.DirectorySeparatorChar);
			}
			// Drops the separator appended after the final segment.
			sb.Length--;
			
			return sb.ToString();
		}
		
		internal string TrimLeadingTabs(string a)
		{
			// Sets the shared TabChars array to exactly one tab before trimming, so only leading
			// tabs go; indented lines then start with their header word.
			Array.Resize(ref TabChars, 1);
			TabChars[0] = '\t';
			return a.TrimStart(TabChars);
		}
		
		// Подключить файл
		internal bool ReadFile (object context, string lbl)
		{
			// Anything from the first '#' on is a label, not part of the file name. LoadedFiles
			// deduplicates by the bare path, so a file is read at most once and false reports a
			// repeat.
			lbl = lbl.Split(new char[]{'#'})[0];
			if (!LoadedFiles.Add(lbl)) return false;
			
			FileInfo fi = new FileInfo(lbl);
			if (!fi.Exists) throw new RefFileNotFound(context, fi.FullName);
			var main_lbl = fi.FullName;
			
			FileStream fs = fi.OpenRead();
			StreamReader sr = new StreamReader(fs);
			
			string sig = "!PreComp=";
			char[] sig_ch = new char[sig.Length];
			// Reads the first nine characters to test for the signature that SaveLib writes.
			sr.ReadBlock(sig_ch,0,sig_ch.Length);
			if (new string(sig_ch) == sig) {
				// The StreamReader may have buffered past the signature, so the stream is
				// repositioned explicitly before the BinaryReader takes over.
				fs.Position = sig_ch.Length;
				BinaryReader br = new BinaryReader(fs);
				try { LoadAdd(main_lbl,br); }
				finally { fs.Close(); }
				return true;
			}
			else {
				// Text path: rewind and use a fresh reader, because the first reader has already
				// consumed buffered data.
				fs.Position = 0;
				sr = new StreamReader(fs);
			}
			
			string rc = sr.ReadToEnd();
			rc = rc.Replace("\r", "");
			string[] spl = Array.ConvertAll<string, string>(rc.Split(new char[]{'\n'}), TrimLeadingTabs);
			sr.Close();
			
			// The first block is labelled "#", so a file's top-level code is registered under path
			// + "#", the key Execute builds for a bare file path.
			StmBlock cur = new StmBlock(this);
			
			cur.lbl = "#";
			cur.fname = main_lbl;
			
			bool last_op_is_jmp = false;
			
			foreach (var ch in spl) {
				if (ch == "") continue;
				// hdr is the first space-separated word of the line, taken from SmartSplit with a
				// limit of 2.
				string hdr = ExprParser_implementation______.ExprParser_implementation______.SmartSplit(ch, " ", 2)[0];
				if (hdr.StartsWith("#")) {
					// A label line closes the current block. Unlabelled blocks created after calls
					// are never added to bls and are reached only through next.
					if (cur.lbl != "") bls.Add(cur.fname + cur.lbl, cur);
					
					// After a context jump, control cannot fall through, so the new labelled block
					// is not linked as next; otherwise it becomes the fall-through successor.
					if (last_op_is_jmp) {
						cur.Seal();
						cur = new StmBlock(this);
						last_op_is_jmp = false;
					}
					else {
						cur.Seal();
						cur.next = new StmBlock(this);
						cur = cur.next;
					}
					
					cur.lbl = hdr;
					cur.fname = main_lbl;
					
					// Keys join the full file path and the label, e.g. "/s/main.txt#loop", so
					// equal labels in different files coexist but a repeat within one file throws.
					if (bls.ContainsKey(cur.fname + cur.lbl)) throw new DuplicateLabelNameException(context, hdr);
				}
				else if ((hdr != "") && (!last_op_is_jmp)) {
					// Statements after a context jump are skipped up to the next label; a null
					// from FromString is dropped.
					StmBase stm = StmBase.FromString(cur, hdr, ExprParser_implementation______.ExprParser_implementation______.SmartSplit(ch, " ", -1));
					if (stm == null) continue;
					
					cur.stms.Add(stm);
					
					// A call ends its block: the statements after it start a new unlabelled block
					// linked as next.
					if (stm is ICallOper) {
						if (cur.lbl != "") bls.Add(cur.fname + cur.lbl, cur);
						
						cur.Seal();
						cur.next = new StmBlock(this);
						
						cur = cur.next;
						cur.lbl = "";
						cur.fname = main_lbl;
					}
					else if (stm is IContextJumpOper) last_op_is_jmp = true;
				}
			}
			// The last block is sealed and, if labelled, registered, as at every label boundary.
			cur.Seal();
			if (cur.lbl != "") bls.Add(cur.fname + cur.lbl, cur);
			
			return true;
		}
		
		// Конструкторы
		
		public Script (string fname, ExecParams ep)
		{
			Initialize();
			settings = ep;
			if (ep.SupprIO) SupprIO = new SuppressedIOData();
			// The primary screen's working-area width and height become numeric constants WW and
			// WH, except in library mode.
			var rs = Screen.PrimaryScreen.WorkingArea.Size;
			if (!settings.lib_mode) {
				AddSngDef("WW", true, (double)rs.Width, VarAccessT.init_only, null);
				AddSngDef("WH", true, (double)rs.Height, VarAccessT.init_only, null);
			}
			// The start path is made absolute, so block keys built from it use full paths;
			// main_path keeps only its directory, with any '#label' removed first.
			read_start_lbl_name = Path.GetFullPath(fname);
			if (read_start_lbl_name.Contains("#")) {
				main_path = read_start_lbl_name.Remove(read_start_lbl_name.IndexOf('#'));
			}
			else main_path = read_start_lbl_name;
			main_path = Path.GetDirectoryName(main_path);
			
			// Order matters: the start file is read first, then every statement checks global
			// declarations, then Optimize inlines constants and prunes blocks.
			ReadFile(null, read_start_lbl_name);
			
			AllCheckSngDef();
			Optimize();
		}
		// Добавить глобальную переменную.
		// Нельзя изменить const-переменную
		public void AddSngDef(string vname, bool IsNum, object val, VarAccessT Access, string fname)
		{
			// A constant conflicts with any variable of that name. Re-adding a constant succeeds
			// only with an Equals value, so loading the same definitions twice is accepted.
			if (Access == VarAccessT.init_only) {
				if (
					SngDefNums.ContainsKey(vname) ||
					SngDefStrs.ContainsKey(vname) ||
					SngDefConsts.ContainsKey(vname) && !Equals(SngDefConsts[vname], val)
				) throw new CannotOverrideConstException(vname);
				SngDefConsts[vname] = val;
			}
			else {
				// IsNum picks the dictionary. A string name already declared numeric, or the
				// reverse, throws. Redeclaring the same kind overwrites the read-only flag and the
				// declaring file.
				if (SngDefConsts.ContainsKey(vname)) throw new CannotOverrideConstException(vname);
				if ((!IsNum ? SngDefNums : SngDefStrs).ContainsKey(vname)) throw new ConflictingVarTypesException(vname);
				(!IsNum ? SngDefStrs : SngDefNums)[vname] = Tuple.Create(Access == VarAccessT.read_only, fname);
			}
		}
		// Провести все проверки глобальных переменных
		public void AllCheckSngDef()
		{
			// Runs CheckSngDef on each statement of every block that Chain yields from each
			// registered block, which brings in unlabelled blocks linked by next.
			foreach (var bl in bls.Values.SelectMany(b => b.Chain()))
				foreach (var stm in bl.stms)
					stm.CheckSngDef();
		}
		// Проверить путь до объявления глобальной переменной
		public void CheckCanOverride(string vname, string fname)
		{
			// Constants are never overridable. A read-only variable may be written only from the
			// file recorded at declaration, and undeclared names pass.
			if (SngDefConsts.ContainsKey(vname)) throw new CannotOverrideConstException(vname);
			Tuple<bool, string> ch;
			if (SngDefNums.ContainsKey(vname)) ch = SngDefNums[vname];
			else if (SngDefStrs.ContainsKey(vname)) ch = SngDefStrs[vname];
			else return;
			if (ch.Item1 && ch.Item2 != fname) throw new CannotOverrideReadonlyException(vname);
		}
		
		// Заменить все возможные константы
		public StmBase ReplaceAllConstsFor(StmBase stm)
		{
			// Each constant becomes a literal node by its runtime type (double, string or null)
			// and is substituted in turn; any other type throws.
			foreach (var cst in SngDefConsts) {
				OptExprBase res;
				if (cst.Value is double) res = new OptNLiteralExpr((double)cst.Value);
				else if (cst.Value is string) res = new OptSLiteralExpr((string)cst.Value);
				else if (cst.Value == null) res = new OptNullLiteralExpr();
				else throw new WrongConstTypeException(null);
				stm = stm.ReplaceVar(cst.Key, res,new string[]{},new string[]{},new string[]{});
			}
			return stm;
		}
		// Заменить все возможные константы
		public OptExprWrapper ReplaceAllConstsFor(OptExprWrapper oe)
		{
			// Applies the same substitution as the statement overload to a single wrapped
			// expression.
			foreach (var cst in SngDefConsts) {
				OptExprBase res;
				if (cst.Value is double) res = new OptNLiteralExpr((double)cst.Value);
				else if (cst.Value is string) res = new OptSLiteralExpr((string)cst.Value);
				else if (cst.Value == null) res = new OptNullLiteralExpr();
				else throw new WrongConstTypeException(null);
				oe = oe.ReplaceVar(cst.Key, res, new string[]{},new string[]{},new string[]{});
			}
			return oe;
		}
		public StmBase ReplaceAllConstsInStm(StmBase a)
		{
			// Method-group form of ReplaceAllConstsFor, passed to Transform in Optimize.
			return ReplaceAllConstsFor(a);
		}
		
		// Оптимизация
		public void Optimize()
		{
			var strong_opt = true;
			// First, constants are inlined into every statement of every chained block.
			foreach (var bl in bls.Values.SelectMany(b => b.Chain()))
				PABCSystem_implementation______.PABCSystem_implementation______.Transform(bl.stms, ReplaceAllConstsInStm);
			// Outside library mode, values are cleared once inlined but the keys stay, so a later
			// declaration with a different value still counts as overriding a constant.
			if (!settings.lib_mode) {
				foreach (var key in SngDefConsts.Keys.ToArray())
					SngDefConsts[key] = null;
			}
			var ref_found = true;
			var pr = new List<StmBlockRef>();
			// Repeats while the last pass changed statements or lost a dynamic reference, because
			// either can expose further simplification.
			while (ref_found) {
				PABCSystem.PABCSystem.Writeln("opt");
				PABCSystem.PABCSystem.Writeln(this);
				PABCSystem.PABCSystem.Writeln(new string('-', 50));
				// Проверка максимального размера блоков
				foreach (var bl in bls.Values)
					if (bl.stms.Count > settings.max_block_size) throw new BlockTooBigException(null, GetRelativePath(bl.scr.main_path, bl.fname + bl.lbl), bl.stms.Count, settings.max_block_size);
				var opt_res = new HashSet<StmBlock>();
				// Strong mode starts only from StartPos blocks and follows references. It requires
				// declared start positions and only static references from them; otherwise every
				// block is analysed.
				var strong_opt_need = start_pos_def &&
					strong_opt &&
					(from sp in bls.Values where sp.StartPos from a in sp.GetAllFRefs() select a).All(IsStaticBlockRef);
				var need_analyze = new HashSet<StmBlock>(!strong_opt_need ? bls.Values : from a in bls.Values where a.StartPos select a);
				var new_lbls = (from a in bls.Values from b in a.GetAllFRefs() where b is DynamicStmBlockRef select b).ToList();
				// The loop continues only if dynamic references remain and some reference from the
				// previous pass is gone.
				ref_found = new_lbls.Count != 0 && strong_opt && pr.Except(new_lbls).Any();
				pr = new_lbls;
				var potential_remove = new List<StmBlock>();
				// With no dynamic references every target is known. potential_remove keeps
				// analysed blocks that are neither targets of a static reference nor the next of
				// an analysed block, and the cast relies on that.
				if (pr.Count == 0) {
					potential_remove.AddRange(need_analyze);
					foreach (var el in need_analyze) {
						foreach (var frf in el.GetAllFRefs()) {
							potential_remove.Remove(((StaticStmBlockRef)frf).bl);
						}
						potential_remove.Remove(el.next);
					}
				}
				while (need_analyze.Count != 0) {
					// Worklist: each block is optimized at most once, and the null next links
					// pushed below are discarded.
					var blk = need_analyze.First();
					need_analyze.Remove(blk);
					
					if (blk == null) continue;
					
					// Каждый блок оптимизируем не дважды
					if (!opt_res.Add(blk)) continue;
					var blk_to_opt = StmParser_implementation______.StmParser_implementation______.GetBlockChain(blk, potential_remove.Contains(blk));
					
					// A change means a different count or any position where IsSame fails. The
					// count check is needed because Zip stops at the shorter list.
					ref_found = ref_found |
						(blk.stms.Count != blk_to_opt.Count) |
						!blk.stms.Zip(blk_to_opt, AreStmsSame).All(PassThroughFlag);
					blk.stms = blk_to_opt;
					
					// Strong mode enqueues the targets of static references and the fall-through
					// block, so only reachable blocks enter opt_res.
					if (strong_opt_need) {
						var blks = blk.GetAllFRefs().OfType<StaticStmBlockRef>().Select(GetStaticRefBlock);
						foreach (var el in blks) need_analyze.Add(el);
						need_analyze.Add(blk.next);
					}
				}
				// Outside library mode, when no optimized block holds a dynamic reference, blocks
				// missing from opt_res are removed from bls.
				if (!settings.lib_mode) if (!(from bl in opt_res from frf in bl.GetAllFRefs() where frf is DynamicStmBlockRef select 1).Any())
				{
					foreach (var bl in bls.ToList())
						if (!opt_res.Contains(bl.Value)) bls.Remove(bl.Key);
				}
			}
			// When only static references remain, no file can be named at run time, so LoadedFiles
			// is dropped and SaveContent skips its file resolution loop.
			if ((from a in bls.Values from b in a.GetAllFRefs() select b).All(IsStaticRef)) LoadedFiles = null;
			foreach (var bl in bls.Values) bl.Seal();
		}
		// Выполнение скрипта с начала
		public void Execute()
		{
			Execute(read_start_lbl_name);
		}
		// Выполнение от метки
		public void Execute(string entry_point)
		{
			if (settings.lib_mode) throw new CannotExecInLibModeException(null);
			// A bare path gets "#" to name its file-level block, e.g. "/s/main.txt" becomes
			// "/s/main.txt#".
			if (!entry_point.Contains("#")) entry_point += "#";
			// When start positions are declared, a missing entry is reported the same way as
			// starting from a non-start block.
			if (!bls.ContainsKey(entry_point)) throw start_pos_def ? (Exception)new CanOnlyStartFromStartPosException(null) : new EntryPointNotFoundException(null);
			var ctx = new ExecutingContext(this,bls[entry_point],10000);
			if (start_pos_def && !ctx.curr.StartPos) throw new CanOnlyStartFromStartPosException(null);
			while (ctx.ExecuteNext());
			// stoped is called only after ExecuteNext returns false, and only if a handler is set.
			if (stoped != null) stoped();
		}
		
		// IO
		// Загрузка в уже существующий контекст
		internal void LoadContent(string virtual_path, BinaryReader br)
		{
			// Reads the SaveContent layout in order: main file name, start flag, constants, string
			// variables, numeric variables, block total, then blocks grouped by file.
			var oth_main_lbl = br.ReadString();
			// Paths equal to the saved main name are replaced by virtual_path's last segment, and
			// all paths resolve against its directory; saved "a.txt" loaded as "/lib/b.bin" maps
			// to "/lib/b.bin".
			var main_lbl = virtual_path.Split(Path.DirectorySeparatorChar).Last();
			string load_path = Path.GetDirectoryName(virtual_path);
			
			// The start flag is ORed in, so a later load never clears one already set.
			start_pos_def = br.ReadBoolean() || start_pos_def;
			int consts_count = br.ReadInt32();
			for (int i = 1; i <= consts_count; i++) {
				string key = br.ReadString();
				var ct = br.ReadByte();
				Object val = null;
				// Type byte 1 is null, 2 a string and 3 a double; any other byte also leaves null.
				switch (ct) {
					case 1: val = null; break;
					case 2: val = br.ReadString(); break;
					case 3: val = br.ReadDouble(); break;
				}
				AddSngDef(key, val is double, val, VarAccessT.init_only, null);
			}
			int strs_count = br.ReadInt32();
			for (int i = 1; i <= strs_count; i++) {
				string key = br.ReadString();
				var bool_mode = br.ReadBoolean();
				string file = br.ReadString();
				file = CombinePaths(load_path, file == oth_main_lbl ? main_lbl : file);
				AddSngDef(key, false, null, bool_mode ? VarAccessT.read_only : VarAccessT.global, file);
			}
			int nums_count = br.ReadInt32();
			for (int i = 1; i <= nums_count; i++) {
				string key = br.ReadString();
				var bool_mode = br.ReadBoolean();
				string file = br.ReadString();
				file = CombinePaths(load_path, file == oth_main_lbl ? main_lbl : file);
				AddSngDef(key, true, null, bool_mode ? VarAccessT.read_only : VarAccessT.global, file);
			}
			
			int blocks_total = br.ReadInt32();
			// A negative total, or one above the remaining bytes of a seekable stream, is rejected
			// as corrupt.
			if (blocks_total < 0 || (br.BaseStream.CanSeek && blocks_total > br.BaseStream.Length - br.BaseStream.Position))
				throw new InvalidDataException("Invalid block count in precompiled script");
			var set = new StmBlock[blocks_total];
			// All blocks are allocated up front, so Load can resolve references by id to blocks
			// not yet read.
			for (int i = 0; i <= set.Length-1; i++) set[i] = new StmBlock(this);
			int files_count = br.ReadInt32();
			for (int i = 1; i <= files_count; i++) {
				string curr_lbl = br.ReadString();
				if (curr_lbl == oth_main_lbl) curr_lbl = main_lbl;
				curr_lbl = CombinePaths(load_path, curr_lbl);
				int blocks_count = br.ReadInt32();
				for (int j = 1; j <= blocks_count; j++) {
					var id = br.ReadInt32();
					if (id < 0 || id >= set.Length)
						throw new InvalidDataException("Invalid block id in precompiled script");
					
					set[id].fname = curr_lbl;
					// Labels are stored without '#' and regain it here, matching the split in
					// SaveContent.
					set[id].lbl = "#" + br.ReadString();
					set[id].Load(br,set);
				}
			}
			for (int i = 0; i <= set.Length-1; i++) {
				var q = set[i].fname + set[i].lbl;
				// Every block is registered under file path plus label. A key already present,
				// from this load or an earlier one, throws.
				if (!bls.ContainsKey(q)) bls.Add(q, set[i]); else throw new DuplicateLabelNameException(null, q);
			}
		}
		// Загрузка объединённого кода с добавлением объявления глобальных переменных
		public void LoadAdd(string virtual_path, BinaryReader br)
		{
			// Only streams whose leading flag is true, as SaveLib writes, may be merged; Serialize
			// output carries false and is rejected.
			if (!br.ReadBoolean()) throw new CannotLoadAddSerializedScript(null);
			LoadContent(virtual_path, br);
		}
		public bool BlockHasStartPos(StmBlock a)
		{
			return a.StartPos;
		}
		public IEnumerable<StmBlockRef> CollectBlockRefs(StmBlock a)
		{
			return a.GetAllFRefs();
		}
		/// <summary>
		/// Predicate that Optimize uses to decide on strong mode.
		/// </summary>
		public bool IsStaticBlockRef(StmBlockRef a)
		{
			return a is StaticStmBlockRef;
		}
		public bool IsStartBlock(StmBlock a)
		{
			return a.StartPos;
		}
		public IEnumerable<StmBlockRef> EnumerateBlockRefs(StmBlock a)
		{
			return a.GetAllFRefs();
		}
		public bool IsDynamicBlockRef(StmBlockRef a)
		{
			return a is DynamicStmBlockRef;
		}
		/// <summary>
		/// AreStmsSame and PassThroughFlag together form the change test in Optimize.
		/// </summary>
		public bool AreStmsSame(StmBase a, StmBase b)
		{
			return a.IsSame(b);
		}
		public bool PassThroughFlag(bool a)
		{
			return a;
		}
		public StmBlock GetStaticRefBlock(StaticStmBlockRef a)
		{
			return a.bl;
		}
		public bool HasDynamicRefs(StmBlock a)
		{
			return a.GetAllFRefs().Any(IsDynamicBlockRef);
		}
			// Сохранение бинарного кода в поток
			public void SaveContent(BinaryWriter bw)
			{
				string fl_text;
				// While dynamic references remain, each one's expression is optimized. When it
				// reduces to SInputSValue, its res names a file for ReadFile. A newly read file
				// re-runs the checks and the whole pass, since it may add references.
				if (LoadedFiles != null) {
					bool dec_all_const;
					do {
						dec_all_const = true;
						var fls = (from sp in bls.Values from a in sp.GetAllFRefs().OfType<DynamicStmBlockRef>() select a.s).ToList();
						foreach (var el in fls) {
							var opt_lbl = el.Optimize(new HashSet<string>(),new HashSet<string>());
							if (opt_lbl is SInputSValue && ReadFile(null, opt_lbl.res)) {
								dec_all_const = false;
								AllCheckSngDef();
							}
						}
					} while (!dec_all_const);
				}
				// Only the start file's name is written, without directory or '#label';
				// LoadContent compares paths against it to remap the main file.
				fl_text = read_start_lbl_name.Substring(read_start_lbl_name.LastIndexOf(Path.DirectorySeparatorChar) + 1);
				bw.Write(!fl_text.Contains("#") ? fl_text : fl_text.Remove(fl_text.IndexOf('#')));
				bw.Write(start_pos_def);
				bw.Write(SngDefConsts.Count);
				foreach (var elem in SngDefConsts) {
					bw.Write(elem.Key);
					// Type bytes mirror LoadContent: 2 is a string, 3 a double, and 1 anything
					// else, including the nulls Optimize leaves.
					if (elem.Value is string str) {
						bw.Write((byte)2);
						bw.Write(str);
						continue;
					}
					if (elem.Value is double num) {
						bw.Write((byte)3);
						bw.Write(num);
						continue;
					}
					bw.Write((byte)1);
				}
				bw.Write(SngDefStrs.Count);
				foreach (var elem in SngDefStrs) {
					bw.Write(elem.Key);
					bw.Write(elem.Value.Item1);
					// Declaring files are stored relative to main_path; LoadContent resolves them
					// again with CombinePaths.
					bw.Write(GetRelativePath(main_path, elem.Value.Item2));
				}
				bw.Write(SngDefNums.Count);
				foreach (var elem in SngDefNums) {
					bw.Write(elem.Key);
					bw.Write(elem.Value.Item1);
					bw.Write(GetRelativePath(main_path, elem.Value.Item2));
				}
				bw.Write(bls.Count);
				// Splitting keys at the first '#' gives the file path and the bare label:
				// "/s/lib.txt#loop" becomes group "/s/lib.txt" and label "loop", and a file-level
				// block gets an empty label.
				var bls_grouped = bls
				.Select(a => Tuple.Create(a.Key.Split(new char[]{'#'},2), a.Value))
				.GroupBy(a => a.Item1[0], a => Tuple.Create(a.Item1[1], a.Item2))
				.ToList();
				bw.Write(bls_grouped.Count);
				foreach (var elem in bls_grouped) {
					bw.Write(GetRelativePath(main_path, elem.Key));
					var lst = elem.ToList();
					bw.Write(lst.Count);
					foreach (var inner_elem in lst) {
						// The id is written before the label and body, the order LoadContent reads
						// them.
						inner_elem.Item2.SaveId(bw);
						bw.Write(inner_elem.Item1);
						inner_elem.Item2.Save(bw);
					}
				}
			}
		/// <summary> Сохранить скрипт в библиотеку </summary>
		/// <param name="fname">Имя файла библиотеки</param>
		public void SaveLib(string fname)
		{
			// Library saving is allowed only in library mode.
			if (!settings.lib_mode) throw new CannotSerializeInExecModeException(null);
			var fs = File.Create(fname);
			var sw = new StreamWriter(fs);
			// The signature is flushed before binary writing, so it precedes the true flag and the
			// content. ReadFile detects the signature and LoadAdd checks the flag.
			sw.Write("!PreComp=");
			sw.Flush();
			var bw = new BinaryWriter(fs);
			bw.Write(true);
			try { SaveContent(bw); }
			finally { fs.Close(); }
		}
		/// <summary> Сохранить скрипт в поток потока str </summary>
		public void Serialize(Stream str)
		{
			var bw = new BinaryWriter(str);
			// A false flag marks a plain serialized script, which LoadNew accepts and LoadAdd
			// refuses.
			bw.Write(false);
			SaveContent(bw);
		}
		public IEnumerable<StmBlockRef> GatherBlockRefs(StmBlock a)
		{
			return a.GetAllFRefs();
		}
		/// <summary>
		/// Used in Optimize to decide whether LoadedFiles can be dropped.
		/// </summary>
		public bool IsStaticRef(StmBlockRef a)
		{
			return a is StaticStmBlockRef;
		}
	}
}
