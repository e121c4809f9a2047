using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
	/// \~english
	/// <summary><para titleref="DrctFRef">Implements file linking directive.</para></summary>
	public sealed class DrctFRef : DrctStmBase
	{
		public void InitDrctFRef()
		{
		}
		
		/// \~english
		/// <summary><para titleref="DrctFRef.Create(StmBlock, string[])">Creates a new instance of a command.</para></summary>
		/// <param name="bl">Containing block.</param>
		/// <param name="par">Proccesed command parameters.</param>
		public static void Create(StmBlock bl, string[] par)
		{
			// par[0] is the directive word itself, so only the later entries are file names. A
			// directive with no names reads nothing.
			foreach (string fname in par.Skip(1))
			{
				var fname_e = OptExprWrapper.FromExpr(Expr.FromString(fname), null).GetMain();
				// The name must fold to a literal here, because the file is read now, while
				// parsing, not at run time. A name built from a variable fails the check below.
				fname_e = fname_e.Optimize(fname_e.wrapper) as OptExprBase;
				if (!(fname_e is IOptLiteralExpr))
					throw new ConstExprExpectedException(fname, fname_e);
				// Relative names are resolved against the folder of the file that holds the
				// directive, not the process working folder.
				bl.scr.ReadFile(null, Script.CombinePaths(Path.GetDirectoryName(bl.fname), StmBase.ObjToStr(fname_e.GetRes())));
			}
		}
		
		/// \~english
		/// <summary><para titleref="DrctFRef.DrctFRef()">Creates an empty instance of the command. Should only be used internaly.</para></summary>
		internal
		DrctFRef()
			: base()
			=> InitDrctFRef();
	}
	
	/// \~english
	/// <summary><para titleref="DrctSngDef">Implements label definition directive.</para></summary>
	public sealed class DrctSngDef : DrctStmBase
	{
		public void InitDrctSngDef()
		{
		}
		
		/// \~english
		/// <summary><para titleref="DrctSngDef.Create(StmBlock, string[])">Creates a new instance of a command.</para></summary>
		/// <param name="bl">Containing block.</param>
		/// <param name="par">Proccesed command parameters.</param>
		/// <exception cref="InsufficientStmParamCount">Thrown when par contains less than 2 elements.</exception>
		/// <exception cref="InvalidVarTypeException">Thrown when thrown when var type is not num or str</exception>
		public static void Create(StmBlock bl, string[] par)
		{
			if (par.Length < 2)
				throw new InsufficientStmParamCount(bl.scr, 2, par);
			// Both splits stop after the first separator. For "x=num:const=5", def is ["x=num",
			// "const=5"] and name_type is ["x", "num"].
			var def = ExprParser_implementation______.ExprParser_implementation______.SmartSplit(par[1], ":", 2);
			var name_type = ExprParser_implementation______.ExprParser_implementation______.SmartSplit(def[0], "=", 2);
			// The name is stored lowercased, and the type and access words are matched
			// case-insensitively.
			var nm = name_type[0].ToLower();
			// "x" with no "=type" part is rejected with an empty type string.
			if (name_type.Length < 2)
				throw new InvalidVarTypeException(null, "");
			bool is_num;
			if (name_type[1].ToLower() == "num")
			{
				is_num = true;
			}
			else if (name_type[1].ToLower() == "str")
			{
				is_num = false;
			}
			else
			{
				throw new InvalidVarTypeException(null, name_type[1]);
			}
			// Stays null unless the access is const; only const definitions carry a value.
			object value = null;
			StmParser.VarAccessT acc;
			if (def.Length == 1)
			{
				acc = StmParser.VarAccessT.none;
			}
			else if (def[1].ToLower() == "readonly")
			{
				acc = StmParser.VarAccessT.read_only;				
			}
			else if (def[1].ToLower().StartsWith("const"))
			{
				acc = StmParser.VarAccessT.init_only;
				// Re-split at the first '=' only, so the value expression may itself contain '='.
				// StartsWith also lets "constx" through, so the exact word is checked next.
				def = ExprParser_implementation______.ExprParser_implementation______.SmartSplit(def[1], "=", 2);
				if (def[0].ToLower() != "const")
					throw new InvalidUseOfConstDefException(null);
				if (def.Length != 2)
					throw new InvalidUseOfConstDefException(null);
				var val_s = def[1];
				// The wrapper coerces the value to the declared type. For num, a non-number result
				// throws VarDefOtherTException.
				var val_e = OptExprWrapper.FromExpr(Expr.FromString(val_s), is_num ? new Func<OptExprBase, OptExprBase>(AsNumExpr) : AsStrExpr);
				// Known constants are substituted before folding, so a const can be defined from
				// earlier consts.
				val_e = bl.scr.ReplaceAllConstsFor(val_e);
				var val_opt = val_e.Optimize(new HashSet<string>(), new HashSet<string>()).GetMain();
				// With empty variable sets, the value must fold fully to a literal, or the
				// definition is rejected.
				if (!(val_opt is IOptLiteralExpr))
					throw new ConstExprExpectedException(val_s, val_opt);
				value = val_opt.GetRes();
			}
			else
			{
				throw new InvalidVarAccessTypeException(null, def[1]);
			}
			bl.scr.AddSngDef(nm, is_num, value, acc, bl.fname);
		}
		
		/// \~english
		/// <summary><para titleref="DrctSngDef.DrctSngDef()">Creates an empty instance of the command. Should only be used internaly.</para></summary>
		internal
		DrctSngDef()
			: base()
			=> InitDrctSngDef();
		//
		// \~english
		// <summary><para titleref="DrctSngDef.AsNumExpr(OptExprBase)">Checks if the given object is of type num.</para></summary>
		// <param name="a">Object to check.</param>
		// <exception cref="VarDefOtherTException">Thrown when a is not num.</exception>
		// 
		internal static OptExprBase AsNumExpr(OptExprBase a)
			=> OptExprBase.AsDefinitelyNumExpr(a, new Action(ThrowVarDefOtherType));
		
		internal static void ThrowVarDefOtherType()
		{
			throw new VarDefOtherTException(null);
		}
		//
		// \~english
		// <summary><para titleref="DrctSngDef.AsStrExpr(OptExprBase)">Checks if the given object is of type str.</para></summary>
		// <param name="a">Object to check.</param>
		//
		internal static OptExprBase AsStrExpr(OptExprBase a)
			=> OptExprBase.AsStrExpr(a);
	}
	
	/// \~english
	/// <summary><para titleref="DrctStartPos">Implements start position directive: the script may only be started from marked blocks.</para></summary>
	public sealed class DrctStartPos : DrctStmBase
	{
		public void InitDrctStartPos()
		{
		}
		
		/// \~english
		/// <summary><para titleref="DrctStartPos.Create(StmBlock, string[])">Marks the containing block as a start position.</para></summary>
		/// <param name="bl">Containing block.</param>
		/// <param name="par">Proccesed command parameters (none used).</param>
		public static void Create(StmBlock bl, string[] par)
		{
			// Both the block flag and the script-wide flag are set. The script flag records that
			// at least one start block exists.
			bl.StartPos = true;
			bl.scr.start_pos_def = true;
		}
		
		internal
		DrctStartPos()
			: base()
			=> InitDrctStartPos();
	}
}
