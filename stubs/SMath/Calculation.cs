// Stand-in for the host program's API: the store of definitions, the evaluation of postfix
// terms (numbers with units, text, matrices) and the numbers the plug-ins read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Math
{
	public class Entry
	{
		public Term[] Items { get; private set; }

		Entry(Term[] items) { Items = items; }

		public static Entry Create(Term[] items) { return new Entry(items); }

		public TermType Type { get { return Items[Items.Length - 1].Type; } }

		public string Text { get { return Items[Items.Length - 1].Text; } }

		public Term[] ToTerms() { return Items.Select(t => new Term(t)).ToArray(); }
	}

	public class Definition
	{
		public string Name { get; private set; }
		public Term[] Arguments { get; private set; }
		public Entry Result { get; private set; }
		public bool IsFunction { get { return Arguments.Length > 0; } }

		public Definition(string name, Term[] arguments, Entry result)
		{
			Name = name;
			Arguments = arguments;
			Result = result;
		}
	}

	/// <summary>The definitions in the order they were made; the newest of a name wins.</summary>
	public class Store
	{
		readonly List<Definition> definitions = new List<Definition>();

		public OptimizationType Optimization { get; set; }

		public int Count { get { return definitions.Count; } }

		public Definition this[int index] { get { return definitions[index]; } }

		public void AddDefinition(string name, Term[] arguments, Entry result)
		{
			definitions.Add(new Definition(name, arguments, result));
		}

		internal Definition Find(string name)
		{
			for (int i = definitions.Count - 1; i >= 0; i--)
				if (!definitions[i].IsFunction && definitions[i].Name == name) return definitions[i];
			return null;
		}
	}

	public static class Decision
	{
		public static Term[] SymbolicCalculation(Term[] terms, ref Store store)
		{
			return Evaluator.Evaluate(terms, store).ToTerms();
		}

		public static Entry SymbolicCalculation(Entry entry, Store store)
		{
			return Entry.Create(SymbolicCalculation(entry.Items, ref store));
		}

		public static TNumber NumericCalculation(Term[] terms, ref Store store)
		{
			return Evaluator.Evaluate(terms, store).ToNumber();
		}
	}

	/// <summary>A value met while evaluating: a number with units, a text, a matrix, or terms kept as they are.</summary>
	class Value
	{
		public double Number;
		public MItem Units = Constants.One;
		public string Text;
		public int Rows, Cols;
		public Value[] Cells;
		public Term[] Symbolic;

		public bool IsNumber { get { return Text == null && Cells == null && Symbolic == null; } }

		public TNumber ToNumber()
		{
			if (!IsNumber) throw new MathException(Errors.NotANumber);
			return new TNumber(new TFraction(Number) { Units = Units });
		}

		public Term[] ToTerms()
		{
			if (Text != null) return new[] { new Term(Text, TermType.Symbol) };
			if (Symbolic != null) return Symbolic;
			if (Cells == null) return new TFraction(Number) { Units = Units }.ToTerms();
			var terms = new List<Term>();
			foreach (Value cell in Cells) terms.AddRange(cell.ToTerms());
			terms.Add(new Term(Rows.ToString(), TermType.Symbol));
			terms.Add(new Term(Cols.ToString(), TermType.Symbol));
			terms.Add(new Term(Functions.Mat, TermType.Function, Cells.Length + 2));
			return terms.ToArray();
		}
	}

	static class Evaluator
	{
		public static Value Evaluate(Term[] terms, Store store)
		{
			return Evaluate(terms, store, new HashSet<string>());
		}

		static Value Evaluate(Term[] terms, Store store, HashSet<string> resolving)
		{
			var stack = new Stack<Value>();
			foreach (Term t in terms)
			{
				var args = new Value[t.ArgsCount];
				if (stack.Count < args.Length) throw new MathException(Errors.InvalidSyntax);
				for (int i = args.Length - 1; i >= 0; i--) args[i] = stack.Pop();
				if (t.ArgsCount == 0) stack.Push(Operand(t, store, resolving));
				else if (args.Any(a => a.Symbolic != null))
				{
					var kept = new List<Term>();
					foreach (Value a in args) kept.AddRange(a.ToTerms());
					kept.Add(new Term(t));
					stack.Push(new Value { Symbolic = kept.ToArray() });
				}
				else if (t.Type == TermType.Function) stack.Push(Function(t.Text, args));
				else stack.Push(Operator(t.Text, args));
			}
			if (stack.Count != 1) throw new MathException(Errors.InvalidSyntax);
			return stack.Pop();
		}

		static Value Operand(Term t, Store store, HashSet<string> resolving)
		{
			string text = t.Text;
			if (text == "#" || text.Length == 0) throw new MathException(Errors.InvalidSyntax);
			if (text[0] == '"') return new Value { Text = text };
			if (char.IsDigit(text[0]) || text[0] == GlobalParams.DecimalSymbol)
				return new Value { Number = double.Parse(text.Replace(GlobalParams.DecimalSymbol, '.'), NumberStyles.Float, CultureInfo.InvariantCulture) };
			if (text == "π") return new Value { Number = System.Math.PI };
			if (text[0] == '\'')
			{
				UnitDefinition unit;
				if (!UnitDefinition.TryGetCurrentUnit(text, out unit)) throw new MathException(Errors.NotDefined);
				return new Value { Number = unit.Size, Units = unit.Units };
			}
			Definition definition = store.Find(text);
			if (definition == null || resolving.Contains(text)) return new Value { Symbolic = new[] { new Term(t) } };
			resolving.Add(text);
			try { return Evaluate(definition.Result.Items, store, resolving); }
			finally { resolving.Remove(text); }
		}

		static double Num(Value v)
		{
			if (!v.IsNumber) throw new MathException(Errors.NotANumber);
			return v.Number;
		}

		static Value Operator(string op, Value[] a)
		{
			if (a.Length == 1 && op == "-") return new Value { Number = -Num(a[0]), Units = a[0].Units };
			double x = Num(a[0]), y = Num(a[1]);
			switch (op)
			{
				case "+":
				case "-":
					if (!a[0].Units.Equals(a[1].Units)) throw new MathException(Errors.IncompatibleUnits);
					return new Value { Number = op == "+" ? x + y : x - y, Units = a[0].Units };
				case "*": return new Value { Number = x * y, Units = a[0].Units.Multiply(a[1].Units, 1) };
				case "/": return new Value { Number = x / y, Units = a[0].Units.Multiply(a[1].Units, -1) };
				case "^":
					MItem units = a[1].Units.Equals(Constants.One) ? a[0].Units.Power(y) : null;
					if (units == null) throw new MathException(Errors.IncompatibleUnits);
					return new Value { Number = System.Math.Pow(x, y), Units = units };
				default: throw new MathException(Errors.InvalidSyntax);
			}
		}

		static Value Dimensionless(double number) { return new Value { Number = number }; }

		static int Index(Value v, int count)
		{
			double d = Num(v);
			if (d != System.Math.Round(d) || d < 1 || d > count) throw new MathException(Errors.IndexOutOfRange);
			return (int)d - 1;
		}

		static Value Matrix(Value v)
		{
			if (v.Cells == null) throw new MathException(Errors.InvalidSyntax);
			return v;
		}

		/// <summary>
		/// Only the matrix functions, sum, sin, cos, sqrt and round are known here, so any other
		/// name throws NotDefined. SMath Studio itself has many more built-in functions, such as
		/// tan, ln and exp.
		/// </summary>
		static Value Function(string name, Value[] a)
		{
			switch (name)
			{
				case Functions.Mat:
				case Functions.Sys:
					{
						int rows = Index(a[a.Length - 2], int.MaxValue) + 1, cols = Index(a[a.Length - 1], int.MaxValue) + 1;
						if (rows * cols != a.Length - 2) throw new MathException(Errors.InvalidSyntax);
						return new Value { Rows = rows, Cols = cols, Cells = a.Take(a.Length - 2).ToArray() };
					}
				case Functions.El:
					{
						Value m = Matrix(a[0]);
						if (a.Length == 2) return m.Cells[Index(a[1], m.Cells.Length)];
						return m.Cells[Index(a[1], m.Rows) * m.Cols + Index(a[2], m.Cols)];
					}
				case Functions.Row:
					{
						Value m = Matrix(a[0]);
						int row = Index(a[1], m.Rows);
						return new Value { Rows = 1, Cols = m.Cols, Cells = m.Cells.Skip(row * m.Cols).Take(m.Cols).ToArray() };
					}
				case "sum":
					{
						Value total = null;
						foreach (Value v in a.SelectMany(v => v.Cells ?? new[] { v }))
							total = total == null ? v : Operator("+", new[] { total, v });
						return total ?? Dimensionless(0);
					}
				case "sin": return Dimensionless(System.Math.Sin(Num(a[0])));
				case "cos": return Dimensionless(System.Math.Cos(Num(a[0])));
				case "sqrt": return Operator("^", new[] { a[0], Dimensionless(0.5) });
				case "round":
					return new Value { Number = System.Math.Round(Num(a[0]), a.Length > 1 ? (int)Num(a[1]) : 0, MidpointRounding.AwayFromZero), Units = a[0].Units };
				default: throw new MathException(Errors.NotDefined);
			}
		}
	}

	/// <summary>Units as powers of the base units metre, kilogram and second.</summary>
	public class UnitDefinition
	{
		/// <summary>
		/// Only the units added below are known, and any other unit name makes Operand throw
		/// NotDefined. SMath Studio ships a much larger set of units.
		/// </summary>
		static readonly Dictionary<string, UnitDefinition> units = new Dictionary<string, UnitDefinition>();

		static UnitDefinition()
		{
			MItem length = new MItem(1, 0, 0), mass = new MItem(0, 1, 0), time = new MItem(0, 0, 1);
			MItem force = new MItem(1, 1, -2), pressure = new MItem(-1, 1, -2), energy = new MItem(2, 1, -2);
			Add(length, 1, "m"); Add(length, 0.001, "mm"); Add(length, 0.01, "cm"); Add(length, 1000, "km");
			Add(length, 0.0254, "in"); Add(length, 0.3048, "ft");
			Add(mass, 1, "kg"); Add(mass, 0.001, "g"); Add(mass, 1000, "t"); Add(mass, 0.45359237, "lb");
			Add(time, 1, "s"); Add(time, 0.001, "ms"); Add(time, 60, "min"); Add(time, 3600, "h");
			Add(force, 1, "N"); Add(force, 1000, "kN"); Add(force, 1e6, "MN");
			Add(pressure, 1, "Pa"); Add(pressure, 1000, "kPa"); Add(pressure, 1e6, "MPa"); Add(pressure, 1e9, "GPa");
			Add(pressure, 1e5, "bar"); Add(pressure, 6894.757, "psi");
			Add(energy, 1, "J"); Add(energy, 1000, "kJ"); Add(new MItem(2, 1, -3), 1, "W"); Add(new MItem(2, 1, -3), 1000, "kW");
			Add(new MItem(3, 0, 0), 0.001, "L"); Add(Constants.One, System.Math.PI / 180, "deg"); Add(Constants.One, 1, "rad");
		}

		static void Add(MItem dimensions, double size, string name)
		{
			units.Add("'" + name, new UnitDefinition { Text = "'" + name, Size = size, Units = dimensions });
		}

		public string Text { get; private set; }
		internal double Size { get; private set; }
		internal MItem Units { get; private set; }

		public static bool TryGetCurrentUnit(string name, out UnitDefinition definition)
		{
			return units.TryGetValue(name, out definition);
		}
	}
}

namespace SMath.Math.Symbolic
{
	/// <summary>The units of a quantity as powers of metre, kilogram and second.</summary>
	public class MItem
	{
		/// <summary>
		/// Only metre, kilogram and second are tracked as base units here. SMath Studio also has
		/// base units such as ampere and kelvin.
		/// </summary>
		static readonly string[] names = { "'m", "'kg", "'s" };
		readonly int[] powers;

		internal MItem(int metre, int kilogram, int second) { powers = new[] { metre, kilogram, second }; }

		internal MItem Multiply(MItem other, int times)
		{
			return new MItem(powers[0] + times * other.powers[0], powers[1] + times * other.powers[1], powers[2] + times * other.powers[2]);
		}

		/// <summary>The units to a power, or null when a base unit would not keep a whole power.</summary>
		internal MItem Power(double times)
		{
			double[] result = powers.Select(p => p * times).ToArray();
			if (result.Any(p => p != System.Math.Round(p))) return null;
			return new MItem((int)result[0], (int)result[1], (int)result[2]);
		}

		public override bool Equals(object obj)
		{
			var other = obj as MItem;
			return other != null && powers.SequenceEqual(other.powers);
		}

		public override int GetHashCode() { return powers[0] * 100 + powers[1] * 10 + powers[2]; }

		/// <summary>Appends the units to the terms of a number: each base unit multiplied or divided in.</summary>
		internal void AppendTo(List<Term> terms)
		{
			for (int i = 0; i < powers.Length; i++)
			{
				if (powers[i] == 0) continue;
				terms.Add(new Term(names[i], TermType.Symbol));
				if (System.Math.Abs(powers[i]) != 1)
				{
					terms.Add(new Term(System.Math.Abs(powers[i]).ToString(), TermType.Symbol));
					terms.Add(new Term("^", TermType.Operator, 2));
				}
				terms.Add(new Term(powers[i] > 0 ? "*" : "/", TermType.Operator, 2));
			}
		}
	}

	public static class Constants
	{
		/// <summary>No units.</summary>
		public static readonly MItem One = new MItem(0, 0, 0);
	}
}

namespace SMath.Math.Numeric
{
	public class TNumber
	{
		public TFraction obj;

		public TNumber(TFraction obj) { this.obj = obj; }
	}

	/// <summary>A real number in base units, with its units.</summary>
	public class TFraction
	{
		readonly double value;

		public MItem Units { get; set; }

		public TFraction(double value)
		{
			this.value = value;
			Units = Constants.One;
		}

		public double ToDouble() { return value; }

		public Term[] ToTerms() { return ToTerms(15, 15, FractionsType.Off, false); }

		/// <summary>
		/// The number rounded to <paramref name="decimals"/> places, in exponent form from
		/// 10^<paramref name="expThreshold"/> on (or below its inverse), as a fraction when asked
		/// (Auto: when the denominator is small), with the trailing zeros when asked.
		/// </summary>
		public Term[] ToTerms(int decimals, int expThreshold, FractionsType fractions, bool trailingZeros)
		{
			var terms = new List<Term>();
			double abs = System.Math.Abs(value);
			long numerator, denominator;
			if (fractions != FractionsType.Off && Fraction(abs, fractions == FractionsType.Auto ? 100 : 1000000, out numerator, out denominator) && denominator > 1)
			{
				terms.Add(new Term(numerator.ToString(), TermType.Symbol));
				terms.Add(new Term(denominator.ToString(), TermType.Symbol));
				terms.Add(new Term("/", TermType.Operator, 2));
			}
			else if (abs != 0 && (abs >= System.Math.Pow(10, expThreshold) || abs < System.Math.Pow(10, -expThreshold)))
			{
				int exponent = (int)System.Math.Floor(System.Math.Log10(abs));
				terms.Add(new Term(Format(abs / System.Math.Pow(10, exponent), decimals, trailingZeros), TermType.Symbol));
				terms.Add(new Term("10", TermType.Symbol));
				terms.Add(new Term(System.Math.Abs(exponent).ToString(), TermType.Symbol));
				if (exponent < 0) terms.Add(new Term("-", TermType.Operator, 1));
				terms.Add(new Term("^", TermType.Operator, 2));
				terms.Add(new Term("*", TermType.Operator, 2));
			}
			else terms.Add(new Term(Format(abs, decimals, trailingZeros), TermType.Symbol));
			if (value < 0) terms.Add(new Term("-", TermType.Operator, 1));
			Units.AppendTo(terms);
			return terms.ToArray();
		}

		static string Format(double number, int decimals, bool trailingZeros)
		{
			decimals = System.Math.Max(0, System.Math.Min(decimals, 15));
			double rounded = System.Math.Round(number, decimals, MidpointRounding.AwayFromZero);
			string text = trailingZeros ? rounded.ToString("F" + decimals, CultureInfo.InvariantCulture)
				: rounded.ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
			return text.Replace('.', GlobalParams.DecimalSymbol);
		}

		static bool Fraction(double number, long maxDenominator, out long numerator, out long denominator)
		{
			// Continued fraction expansion until the fraction meets the number.
			long h0 = 0, h1 = 1, k0 = 1, k1 = 0;
			double x = number;
			for (int i = 0; i < 40; i++)
			{
				long a = (long)System.Math.Floor(x);
				long h2 = a * h1 + h0, k2 = a * k1 + k0;
				if (k2 > maxDenominator) break;
				h0 = h1; h1 = h2; k0 = k1; k1 = k2;
				if (System.Math.Abs(number - (double)h1 / k1) < 1e-12 * System.Math.Max(1, number)) break;
				x = 1 / (x - a);
				if (double.IsInfinity(x)) break;
			}
			numerator = h1;
			denominator = k1;
			return k1 != 0 && System.Math.Abs(number - (double)h1 / k1) < 1e-12 * System.Math.Max(1, number);
		}

		public override string ToString() { return Converter.ToStringStandard(ToTerms()); }
	}

	public static class Expression
	{
		public static TNumber Calculate(Term[] terms, Store store)
		{
			return Decision.NumericCalculation(terms, ref store);
		}
	}
}
