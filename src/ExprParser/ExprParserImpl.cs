using System;
using System.Collections.Generic;
using System.Text;

namespace ExprParser_implementation______
{
	public static class ExprParser_implementation______
	{
		/// Splits like string.Split with a part limit (count<0: none; the last part keeps the rest; empty parts kept).
		/// A delimiter inside "..." (where \" does not close) or inside (...) does not split.
		public static string[] SmartSplit(string s, string delim, int count)
		{
			s = s ?? "";
			var res = new List<string>();
			int st = 0, depth = 0;
			var q = false;
			for (var i = 0; i < s.Length; i++)
			{
				var c = s[i];
				if (q) { if (c == '\\') i++; else if (c == '"') q = false; }
				else if (c == '"') q = true;
				else if (c == '(') depth++;
				else if (c == ')' && depth > 0) depth--;
				else if (depth == 0 && delim.Length > 0 && (count < 0 || res.Count < count - 1) && string.CompareOrdinal(s, i, delim, 0, delim.Length) == 0)
				{
					res.Add(s.Substring(st, i - st));
					i += delim.Length - 1;
					st = i + 1;
				}
			}
			res.Add(s.Substring(st));
			return res.ToArray();
		}
		
		/// Escapes text to go inside "...": \ " LF CR TAB become \\ \" \n \r \t.
		public static string EscapeStrSyms(string s)
		{
			var sb = new StringBuilder();
			foreach (var c in s ?? "")
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '"': sb.Append("\\\""); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default: sb.Append(c); break;
				}
			return sb.ToString();
		}
	}
}
