// Stand-in for the PascalABC.NET runtime members that SAC calls (PABCSystem, PABCSystem_implementation______,
// PABCExtensions). Only the called members, written from their callers; not the PascalABC.NET runtime itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PABCSystem
{
	public static class PABCSystem
	{
		static readonly Random rnd = new Random();

		public static void Sleep(int ms) => System.Threading.Thread.Sleep(ms);

		public static void Writeln(object o) => Console.WriteLine(o);

		public static double Random() { lock (rnd) return rnd.NextDouble(); }

		public static string[] ReadAllLines(string fname) => File.ReadAllLines(fname);

		public static string ReadAllText(string fname) => File.ReadAllText(fname);

		public static void Halt() => Environment.Exit(0);

		public static T[] Arr<T>(params T[] a) => a;

		public static bool TryStrToFloat(string s, ref double res)
		{
			if (s == null || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
			res = d;
			return true;
		}

		public static string _ObjectToString(object o) => o?.ToString() ?? "nil";
	}
}

namespace PABCSystem_implementation______
{
	public static class PABCSystem_implementation______
	{
		public static IEnumerable<Tuple<T1, T2>> ZipTuple<T1, T2>(IEnumerable<T1> a, IEnumerable<T2> b) => a.Zip(b, Tuple.Create);

		public static void Transform<T>(List<T> l, Func<T, T> f)
		{
			for (var i = 0; i < l.Count; i++) l[i] = f(l[i]);
		}

		public static int IndexOf<T>(T[] a, T x) => Array.IndexOf(a, x);
	}
}

namespace PABCExtensions
{
	public static class PABCExtensions
	{
		public static Action Repeat(Action p, int n) => () => { for (var i = 0; i < n; i++) p(); };
	}
}
