using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExprParser_implementation______;

namespace ExprParser
{
	/// A parsed expression: the tree before its variables are fixed (UnOptVarExpr leaves).
	public class Expr
	{
		internal OptExprBase Root;
		
		readonly string src;
		int i;
		
		Expr(string src) { this.src = src; }
		
		/// sum := mlt (('+'|'-') mlt)* ; mlt := una (('*'|'/') una)* ; una := '-' una | pow ; pow := atom ('^' atom)*
		/// atom := NUMBER | STRING | null | NAME '(' [sum (',' sum)*] ')' | NAME | '(' sum ')'
		public static Expr FromString(string src)
		{
			var p = new Expr(src ?? "");
			p.Root = p.Sum();
			if (p.Peek() != '\0') throw p.Err($"unexpected '{p.src[p.i]}' at position {p.i + 1}");
			return p;
		}
		
		ExprSyntaxException Err(string reason) => new ExprSyntaxException(src, reason);
		
		// next non-space char, '\0' at the end
		char Peek()
		{
			while (i < src.Length && char.IsWhiteSpace(src[i])) i++;
			return i < src.Length ? src[i] : '\0';
		}
		
		static bool IsNameStart(char c) => char.IsLetter(c) || c == '_';
		
		// left fold of + and -: + concatenates when an operand is str, adds when both are num, decides at run time otherwise
		OptExprBase Sum()
		{
			var acc = Mlt();
			for (var c = Peek(); c == '+' || c == '-'; c = Peek())
			{
				i++;
				var b = Mlt();
				if (c == '-')
				{
					var na = OptExprBase.AsDefinitelyNumExpr(acc, null);
					var nb = OptExprBase.AsDefinitelyNumExpr(b, null);
					if (na is OptNSumExpr ns) ns.Negative.Add(nb);
					else acc = new OptNSumExpr(new List<OptNExprBase> { na }, new List<OptNExprBase> { nb });
				}
				else if (acc is OptSExprBase || b is OptSExprBase)
				{
					if (acc is OptSSumExpr ss) ss.Positive.Add(b);
					else acc = new OptSSumExpr(new List<OptExprBase> { acc, b });
				}
				else if (acc is OptNExprBase na && b is OptNExprBase nb)
				{
					if (na is OptNSumExpr ns) ns.Positive.Add(nb);
					else acc = new OptNSumExpr(new List<OptNExprBase> { na, nb }, new List<OptNExprBase>());
				}
				else if (acc is OptOSumExpr os) os.Positive.Add(b);
				else acc = new OptOSumExpr(new List<OptExprBase> { acc, b });
			}
			return acc;
		}
		
		OptExprBase Mlt()
		{
			var a = Una();
			OptNMltExpr m = null;
			for (var c = Peek(); c == '*' || c == '/'; c = Peek())
			{
				i++;
				var b = OptExprBase.AsDefinitelyNumExpr(Una(), null);
				if (m == null) m = new OptNMltExpr(new List<OptNExprBase> { OptExprBase.AsDefinitelyNumExpr(a, null) }, new List<OptNExprBase>());
				(c == '*' ? m.Positive : m.Negative).Add(b);
			}
			return m ?? a;
		}
		
		OptExprBase Una()
		{
			if (Peek() != '-') return Pow();
			i++;
			var a = Una();
			if (a is OptNLiteralExpr l) return new OptNLiteralExpr(-l.res);
			return new OptNSumExpr(new List<OptNExprBase>(), new List<OptNExprBase> { OptExprBase.AsDefinitelyNumExpr(a, null) });
		}
		
		OptExprBase Pow()
		{
			var a = Atom();
			if (Peek() != '^') return a;
			var l = new List<OptNExprBase> { OptExprBase.AsDefinitelyNumExpr(a, null) };
			while (Peek() == '^')
			{
				i++;
				l.Add(OptExprBase.AsDefinitelyNumExpr(Atom(), null));
			}
			return new OptNPowExpr(l);
		}
		
		OptExprBase Atom()
		{
			var c = Peek();
			if (c == '\0') throw Err("unexpected end, an operand was expected");
			if (c == '(')
			{
				i++;
				var a = Sum();
				if (Peek() != ')') throw Err($"')' expected at position {i + 1}");
				i++;
				return a;
			}
			if (c == '"') return new OptSLiteralExpr(Str());
			if (char.IsDigit(c) || c == '.') return new OptNLiteralExpr(Num());
			if (!IsNameStart(c)) throw Err($"unexpected '{c}' at position {i + 1}");
			var st = i;
			while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '_')) i++;
			var name = src.Substring(st, i - st);
			if (Peek() != '(') return name == "null" ? new OptNullLiteralExpr() : (OptExprBase)new UnOptVarExpr(name);
			i++;
			var par = new List<OptExprBase>();
			if (Peek() != ')')
				while (true)
				{
					par.Add(Sum());
					if (Peek() != ',') break;
					i++;
				}
			if (Peek() != ')') throw Err($"')' expected at position {i + 1}");
			i++;
			var pa = par.ToArray();
			switch (name)
			{
				case "Length": return new OptFunc_Length(pa);
				case "Num": return new OptFunc_Num(pa);
				case "KeyCode": return new OptFunc_KeyCode(pa);
				case "DeflyNum": return new OptFunc_DeflyNum(pa, null);
				case "Floor": return new OptFunc_Floor(pa);
				case "Round": return new OptFunc_Round(pa);
				case "Ceil": return new OptFunc_Ceil(pa);
				case "Str": return new OptFunc_Str(pa);
				default: throw Err($"unknown function '{name}'");
			}
		}
		
		// digits [. digits] [e [+-] digits], invariant culture
		double Num()
		{
			var st = i;
			while (i < src.Length && char.IsDigit(src[i])) i++;
			if (i < src.Length && src[i] == '.') { i++; while (i < src.Length && char.IsDigit(src[i])) i++; }
			if (i < src.Length && (src[i] == 'e' || src[i] == 'E'))
			{
				var j = i + 1;
				if (j < src.Length && (src[j] == '+' || src[j] == '-')) j++;
				if (j < src.Length && char.IsDigit(src[j])) { i = j; while (i < src.Length && char.IsDigit(src[i])) i++; }
			}
			var s = src.Substring(st, i - st);
			if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) throw Err($"invalid number '{s}'");
			return d;
		}
		
		// "..." with the escapes \\ \" \n \r \t (exactly what EscapeStrSyms writes)
		string Str()
		{
			var st = i++;
			var sb = new StringBuilder();
			while (true)
			{
				if (i >= src.Length) throw Err($"unterminated string starting at position {st + 1}");
				var c = src[i++];
				if (c == '"') return sb.ToString();
				if (c != '\\') { sb.Append(c); continue; }
				var e = i < src.Length ? src[i++] : '\0';
				switch (e)
				{
					case '\\': sb.Append('\\'); break;
					case '"': sb.Append('"'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					default: throw Err($"invalid escape '\\{e}' at position {i - 1}");
				}
			}
		}
	}
}
