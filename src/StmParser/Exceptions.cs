using System;

namespace StmParser
{
	// Message helpers: where an exception happened, as far as the arguments tell
	internal static class ExcMsg
	{
		internal static string In(Script scr)
			=> string.IsNullOrEmpty(scr?.read_start_lbl_name) ? "" : $" (script '{System.IO.Path.GetFileName(scr.read_start_lbl_name)}')";
		internal static string Name(object context)
			=> context == null ? "" : $" '{context}'";
		internal static string Cmd(string[] par)
			=> par != null && par.Length > 0 ? par[0] : "?";
	}
	
	// Parsing
	public class InsufficientStmParamCount : Exception
	{
		public InsufficientStmParamCount(Script scr, int expected, string[] par)
			: base($"Too few parameters for '{ExcMsg.Cmd(par)}': {expected} expected, {par?.Length ?? 0} given{ExcMsg.In(scr)}") { }
	}
	public class UnknownCommandException : Exception
	{
		public UnknownCommandException(Script scr, string line)
			: base($"Unknown command: '{line}'{ExcMsg.In(scr)}") { }
	}
	public class InvalidCompNameException : Exception
	{
		public InvalidCompNameException(Script scr, string name)
			: base($"Invalid comparison '{name}': expected =, < or >{ExcMsg.In(scr)}") { }
	}
	public class DuplicateLabelNameException : Exception
	{
		public DuplicateLabelNameException(object context, string lbl)
			: base($"Duplicate label '{lbl}'") { }
	}
	public class RefFileNotFound : Exception
	{
		public RefFileNotFound(object context, string fname)
			: base($"Referenced file not found: '{fname}'") { }
	}
	public class UnknownKeyNameException : Exception
	{
		public UnknownKeyNameException(string name)
			: base($"Unknown key name '{name}'") { }
	}
	
	// Global definitions (SngDef)
	public class InvalidVarTypeException : Exception
	{
		public InvalidVarTypeException(object context, string type)
			: base($"Invalid variable type '{type}' in SngDef: expected num or str") { }
	}
	public class InvalidVarAccessTypeException : Exception
	{
		public InvalidVarAccessTypeException(object context, string access)
			: base($"Invalid variable access '{access}' in SngDef: expected readonly or const=expr") { }
	}
	public class InvalidUseOfConstDefException : Exception
	{
		public InvalidUseOfConstDefException(object context)
			: base("Invalid constant definition in SngDef: expected const=expr") { }
	}
	public class VarDefOtherTException : Exception
	{
		public VarDefOtherTException(object context)
			: base("The value of a num constant in SngDef is not a number") { }
	}
	public class CannotOverrideConstException : Exception
	{
		public CannotOverrideConstException(object context)
			: base($"The constant global variable{ExcMsg.Name(context)} cannot be redefined or assigned") { }
	}
	public class CannotOverrideReadonlyException : Exception
	{
		public CannotOverrideReadonlyException(object context)
			: base($"The read-only global variable{ExcMsg.Name(context)} can only be assigned in the file that defines it") { }
	}
	public class ConflictingVarTypesException : Exception
	{
		public ConflictingVarTypesException(object context)
			: base($"The global variable{ExcMsg.Name(context)} is defined both as num and as str") { }
	}
	public class WrongConstTypeException : Exception
	{
		public WrongConstTypeException(object context)
			: base("A constant holds a value that is neither num, str nor null") { }
	}
	
	// Optimization and labels
	public class BlockTooBigException : Exception
	{
		public BlockTooBigException(object context, string block, int size, int max)
			: base($"Block '{block}' is too big: {size} statements, at most {max} allowed") { }
	}
	public class LabelNotFoundException : Exception
	{
		public LabelNotFoundException(Script scr, string label)
			: base($"Label not found: '{label}'{ExcMsg.In(scr)}") { }
	}
	
	// Execution
	public class EntryPointNotFoundException : Exception
	{
		public EntryPointNotFoundException(object context)
			: base("Entry point not found: no such block") { }
	}
	public class CannotExecInLibModeException : Exception
	{
		public CannotExecInLibModeException(object context)
			: base("A script loaded in library mode cannot be executed") { }
	}
	public class CanOnlyStartFromStartPosException : Exception
	{
		public CanOnlyStartFromStartPosException(object context)
			: base("The script defines start positions: it can only be started from a StartPos block") { }
	}
	public class CallStackOverflowException : Exception
	{
		public CallStackOverflowException(Script scr, int limit)
			: base($"Call stack overflow: more than {limit} nested calls{ExcMsg.In(scr)}") { }
	}
	public class NotIntegerValueException : Exception
	{
		public NotIntegerValueException(Script scr, double v)
			: base($"Expected an integer value, got {v.ToString(System.Globalization.CultureInfo.InvariantCulture)}{ExcMsg.In(scr)}") { }
	}
	public class InvalidSleepLengthException : Exception
	{
		public InvalidSleepLengthException(Script scr, int length)
			: base($"Invalid sleep length {length} ms: it must not be negative{ExcMsg.In(scr)}") { }
	}
	public class InvalidMouseKeyCodeException : Exception
	{
		public InvalidMouseKeyCodeException(Script scr, int code)
			: base($"Invalid mouse button code {code}: expected 1, 2, 4, 5 or 6{ExcMsg.In(scr)}") { }
	}
	public class InvalidKeyCodeException : Exception
	{
		public InvalidKeyCodeException(Script scr, int code)
			: base($"Invalid key code {code}: expected 0..255{ExcMsg.In(scr)}") { }
	}
	
	// Binary form
	public class InvalidStmTypeException : Exception
	{
		public InvalidStmTypeException(byte type, byte subtype)
			: base($"Invalid statement type ({type}, {subtype}) in compiled script") { }
	}
	public class InvalidStmBlIdException : Exception
	{
		public InvalidStmBlIdException(int id, int count)
			: base($"Invalid block id {id} in compiled script: expected -1 or 0..{count - 1}") { }
	}
	public class InvalidComprTException : Exception
	{
		public InvalidComprTException(byte compr)
			: base($"Invalid comparison code {compr} in compiled script: expected 1, 2 or 3") { }
	}
	public class CannotLoadAddSerializedScript : Exception
	{
		public CannotLoadAddSerializedScript(object context)
			: base("Only a precompiled library can be added to a script, not a serialized script") { }
	}
	public class CannotSerializeInExecModeException : Exception
	{
		public CannotSerializeInExecModeException(object context)
			: base("A library can only be saved in library mode (lib_mode)") { }
	}
}
