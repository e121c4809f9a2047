using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExprParser;

namespace StmParser
{
	/// \~english
	/// <summary>Base of all statements and directives.</summary>
	public abstract class StmBase
	{
		/// Containing block and script (set by FromString/StmBlock.Load or the optimisation ctors)
		protected internal StmBlock bl;
		protected internal Script scr;
		
		public abstract bool IsSame(StmBase stm);
		
		public virtual StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn) => this;
		
		public virtual StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> Optimize(prev_bls, nvn, svn);
		
		public virtual StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn = null, string[] esvn = null, string[] eovn = null) => this;
		
		public virtual IEnumerable<OptExprWrapper> GetAllExprs() => Enumerable.Empty<OptExprWrapper>();
		
		public virtual bool DoesRewriteVar(string vn) => false;
		
		public virtual void CheckSngDef() { }
		
		public abstract IEnumerable<Action<ExecutingContext>> GetCalc();
		
		/// Common part of a saved statement: empty
		public virtual void Save(BinaryWriter bw) { }
		
		/// Reads a statement written by Save: byte type, byte subtype, payload
		public static StmBase Load(BinaryReader br, StmBlock[] bls)
		{
			byte t = br.ReadByte(), st = br.ReadByte();
			switch ((StmType)t)
			{
				case StmType.ST_EXPR:
					if (st == 1) return ExprStm.Load(br);
					break;
				case StmType.ST_MOUSE:
					switch (st)
					{
						case 1: return OperMouse.Load(br);
						case 2: return OperMouseDown.Load(br);
						case 3: return OperMouseUp.Load(br);
						case 4: return OperMousePress.Load(br);
						case 130: return OperConstMouseDown.Load(br);
						case 131: return OperConstMouseUp.Load(br);
						case 132: return OperConstMousePress.Load(br);
					}
					break;
				case StmType.ST_KEY:
					switch (st)
					{
						case 1: return OperMousePos.Load(br);
						case 2: return OperGetKey.Load(br);
						case 129: return OperConstMousePos.Load(br);
						case 130: return OperConstGetKey.Load(br);
					}
					break;
				case StmType.ST_JMP:
					switch ((JumpType)st)
					{
						case JumpType.ST_JMP: return OperJump.Load(br, bls);
						case JumpType.ST_JI: return OperJumpIf.Load(br, bls);
						case JumpType.ST_CALL: return OperCall.Load(br, bls);
						case JumpType.ST_CI: return OperCallIf.Load(br, bls);
						case JumpType.ST_RET: return OperReturn.Load(br);
						case JumpType.ST_JMP_W: return OperWrapedJump.Load(br, bls);
						case JumpType.ST_CALL_W: return OperWrapedCall.Load(br, bls);
						case JumpType.ST_JMP_C: return OperConstJump.Load(br, bls);
						case JumpType.ST_CALL_C: return OperConstCall.Load(br, bls);
					}
					break;
				case StmType.ST_MISC:
					switch (st)
					{
						case 1: return OperSleep.Load(br);
						case 2: return OperRandom.Load(br);
						case 3: return OperOutput.Load(br);
						case 129: return OperConstSleep.Load(br);
						case 131: return OperConstOutput.Load(br);
					}
					break;
			}
			throw new InvalidStmTypeException(t, st);
		}
		
		/// \~english
		/// <summary>Parses one source line: hdr is its first token, par all its tokens.
		/// Returns null for directives.</summary>
		public static StmBase FromString(StmBlock bl, string hdr, string[] par)
		{
			StmBase res;
			switch (hdr.ToLowerInvariant())
			{
				case "sleep": res = new OperSleep(bl, par); break;
				case "output": res = new OperOutput(bl, par); break;
				case "random": res = new OperRandom(bl, par); break;
				case "jump": res = new OperJump(bl, par); break;
				case "jumpif": res = new OperJumpIf(bl, par); break;
				case "call": res = new OperCall(bl, par); break;
				case "callif": res = new OperCallIf(bl, par); break;
				case "mouse": res = new OperMouse(bl, par); break;
				case "moused": res = new OperMouseDown(bl, par); break;
				case "mouseu": res = new OperMouseUp(bl, par); break;
				case "mousep": res = new OperMousePress(bl, par); break;
				case "mousepos": res = new OperMousePos(bl, par); break;
				case "getkey": res = new OperGetKey(bl, par); break;
				case "fref": DrctFRef.Create(bl, par); return null;
				case "sngdef": DrctSngDef.Create(bl, par); return null;
				case "startpos": DrctStartPos.Create(bl, par); return null;
				default:
					// name=expr
					var line = string.Join(" ", par);
					var p = ExprParser_implementation______.ExprParser_implementation______.SmartSplit(line, "=", 2);
					var vn = p[0].Trim();
					if (p.Length != 2 || !IsIdent(vn))
						throw new UnknownCommandException(bl.scr, line);
					res = new ExprStm(vn, OptExprWrapper.FromExpr(Expr.FromString(p[1].Trim()), null), bl, bl.scr);
					break;
			}
			res.bl = bl;
			res.scr = bl.scr;
			if (res is IFileRefStm f)
				foreach (var d in f.GetRefs().OfType<DynamicStmBlockRef>())
					d.LoadConstFile(bl.scr);
			return res;
		}
		
		/// Letter or _, then letters, digits or _
		static bool IsIdent(string s)
			=> s.Length > 0 && (char.IsLetter(s[0]) || s[0] == '_') && s.All(c => char.IsLetterOrDigit(c) || c == '_');
		
		/// A folded branch back into the current chain stays wrapped
		public static bool CheckCanUnwrapJumpCall_If(List<StmBlock> prev, StaticStmBlockRef r) => !prev.Contains(r.bl);
		
		/// Exact Int32 value of v, else NotIntegerValueException
		public static int NumToInt(Script scr, double v)
		{
			// NaN fails every comparison
			if (!(v >= int.MinValue && v <= int.MaxValue && Math.Floor(v) == v))
				throw new NotIntegerValueException(scr, v);
			return (int)v;
		}
		
		protected int NumToInt(double v) => NumToInt(scr, v);
		
		/// Value as text: number (invariant), string, null → ""
		public static string ObjToStr(object o) => o is double d ? d.ToString(Script.nfi) : o == null ? "" : o.ToString();
		
		/// Appends e.g. " // num: a, b; str: c; obj: d"; nothing when there are no variables
		protected static void AddVarTypesComments(StringBuilder sb, IEnumerable<OptExprWrapper> es)
		{
			var groups = new List<string>();
			void add(string kind, Func<OptExprWrapper, string[]> names)
			{
				var l = es.SelectMany(names).Distinct().ToList();
				if (l.Count != 0) groups.Add(kind + ": " + string.Join(", ", l));
			}
			add("num", w => w.n_vars_names);
			add("str", w => w.s_vars_names);
			add("obj", w => w.o_vars_names);
			if (groups.Count != 0) sb.Append(" // " + string.Join("; ", groups));
		}
	}
	
	/// Base of executable statements
	public abstract class OperStmBase : StmBase { }
	
	/// Base of directives: they act at parse time and carry no data
	public abstract class DrctStmBase : StmBase
	{
		public override bool IsSame(StmBase stm) => stm != null && stm.GetType() == GetType();
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc() => Enumerable.Empty<Action<ExecutingContext>>();
	}
}
