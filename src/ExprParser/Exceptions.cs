using System;

namespace ExprParser
{
	internal static class ExprExcUtil
	{
		// script names of the value kinds
		internal static string TName(Type t)
			=> t == null ? "null" : t == typeof(double) ? "num" : t == typeof(string) ? "str" : t == typeof(object) ? "any" : t.Name;
	}
	
	public class ConflictingExprTypesException : Exception
	{
		public ConflictingExprTypesException(object a, object b)
			: base("Conflicting types in expression: a variable is used both as num and as str" + (a == null && b == null ? "" : $" ({a}, {b})")) { }
	}
	
	public class ConstExprExpectedException : Exception
	{
		public ConstExprExpectedException(string srcText, OptExprBase got)
			: base($"A constant expression was expected, but \"{srcText}\" is not constant") { }
	}
	
	public class ExpectedNumValueException : Exception
	{
		public ExpectedNumValueException(OptExprBase src)
			: base("A num value was expected, but got a str value") { }
	}
	
	public class InvalidFuncParamCountException : Exception
	{
		public InvalidFuncParamCountException(OptExprBase src, string func, int expected, int got)
			: base($"Function {func} takes {expected} parameter(s), but got {got}") { }
	}
	
	public class InvalidFuncParamTypesException : Exception
	{
		public InvalidFuncParamTypesException(OptExprBase src, string func, int index, Type expected, Type got)
			: base($"Parameter {index + 1} of function {func} must be {ExprExcUtil.TName(expected)}, but got {ExprExcUtil.TName(got)}") { }
	}
	
	public class ExprSyntaxException : Exception
	{
		public ExprSyntaxException(string text, string reason)
			: base($"Syntax error in expression \"{text}\": {reason}") { }
	}
}
