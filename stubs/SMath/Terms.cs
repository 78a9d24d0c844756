// Stand-in for the host program's API: terms, the text <-> postfix terms converter and
// the helpers on postfix arrays, written from what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Text;
using SMath.Math;

namespace SMath.Math
{
	/// <summary>Symbol and Variable are one kind under two names.</summary>
	public enum TermType { Symbol = 0, Variable = 0, Operator = 1, Function = 2, Number = 3 }

	public enum OptimizationType { Symbolic, Numeric, Text }

	public enum FractionsType { Off, Fraction, Auto }

	public enum Errors { InvalidSyntax, Change, NotDefined, IncompatibleUnits, IndexOutOfRange, NotANumber }

	public class MathException : Exception
	{
		public Errors Error { get; private set; }

		public MathException(Errors error) : base(Describe(error)) { Error = error; }

		static string Describe(Errors error)
		{
			switch (error)
			{
				case Errors.InvalidSyntax: return "Invalid syntax.";
				case Errors.Change: return "This value can not be changed.";
				case Errors.NotDefined: return "This variable is not defined.";
				case Errors.IncompatibleUnits: return "Incompatible units.";
				case Errors.IndexOutOfRange: return "Index out of range.";
				default: return "A number is expected.";
			}
		}
	}

	public static class Functions
	{
		public const string Mat = "mat";
		public const string El = "el";
		public const string Row = "row";
		public const string Sys = "sys";
	}

	/// <summary>One item of a postfix expression: operands first, then the operator or function.</summary>
	public class Term
	{
		public static readonly Term Empty = new Term(string.Empty, TermType.Symbol, 0);

		public string Text { get; set; }
		public TermType Type { get; private set; }
		public int ArgsCount { get; private set; }

		public Term(string text, TermType type) : this(text, type, 0) { }

		public Term(string text, TermType type, int argsCount)
		{
			Text = text;
			Type = type;
			ArgsCount = argsCount;
		}

		public Term(Term term) : this(term.Text, term.Type, term.ArgsCount) { }

		public static bool operator ==(Term a, Term b)
		{
			if (ReferenceEquals(a, b)) return true;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
			return a.Text == b.Text && a.Type == b.Type && a.ArgsCount == b.ArgsCount;
		}

		public static bool operator !=(Term a, Term b) { return !(a == b); }

		public override bool Equals(object obj) { return this == obj as Term; }

		public override int GetHashCode() { return (Text ?? string.Empty).GetHashCode() ^ (int)Type ^ ArgsCount; }

		public override string ToString() { return Text; }
	}
}

namespace SMath.Manager
{
	/// <summary>Reads infix text into postfix terms and prints postfix terms back as text.</summary>
	public static class Converter
	{
		public static Term[] ToTerms(string text)
		{
			return new Parser(text).Parse();
		}

		public static string ToStringStandard(Term[] terms)
		{
			return Print(terms, false);
		}

		/// <summary>The text shown on the sheet: units without their apostrophe, "@" as a space.</summary>
		public static string ToDisplayString(Term[] terms)
		{
			return Print(terms, true);
		}

		static int Precedence(Term t)
		{
			if (t.Type != TermType.Operator) return 9;
			switch (t.Text)
			{
				case "@": return 0;
				case ":": case "=": return 1;
				case "+": return 2;
				case "-": return t.ArgsCount == 1 ? 4 : 2;
				case "*": case "/": return 3;
				case "^": return 5;
				default: return 9;
			}
		}

		static string Print(Term[] terms, bool display)
		{
			var stack = new Stack<KeyValuePair<string, int>>();
			foreach (Term t in terms)
			{
				int prec = Precedence(t);
				if (t.ArgsCount == 0)
				{
					string text = t.Text;
					if (display && text.StartsWith("'")) text = text.Substring(1);
					stack.Push(new KeyValuePair<string, int>(text, 9));
				}
				else if (t.Type == TermType.Function)
				{
					var args = new string[t.ArgsCount];
					for (int i = t.ArgsCount - 1; i >= 0; i--) args[i] = stack.Pop().Key;
					stack.Push(new KeyValuePair<string, int>(t.Text + "(" + string.Join(GlobalParams.ArgumentsSeparator.ToString(), args) + ")", 9));
				}
				else if (t.ArgsCount == 1)
				{
					var a = stack.Pop();
					stack.Push(new KeyValuePair<string, int>(t.Text + (a.Value < prec ? "(" + a.Key + ")" : a.Key), prec));
				}
				else
				{
					var b = stack.Pop();
					var a = stack.Pop();
					// "^" groups to the right, the others to the left.
					bool leftParens = a.Value < prec || (t.Text == "^" && a.Value == prec);
					bool rightParens = b.Value < prec || (b.Value == prec && t.Text != "^" && t.Text != "+" && t.Text != "*");
					string op = display && t.Text == "@" ? " " : t.Text;
					stack.Push(new KeyValuePair<string, int>((leftParens ? "(" + a.Key + ")" : a.Key) + op + (rightParens ? "(" + b.Key + ")" : b.Key), prec));
				}
			}
			var sb = new StringBuilder();
			foreach (var part in stack.ToArray()) sb.Insert(0, part.Key);
			return sb.ToString();
		}

		/// <summary>Precedence climbing; a missing operand becomes the placeholder "#".</summary>
		class Parser
		{
			readonly string text;
			int pos;
			readonly List<Term> output = new List<Term>();

			public Parser(string text) { this.text = text ?? string.Empty; }

			public Term[] Parse()
			{
				Expression(0);
				while (Peek() != null)
				{
					// Text left over after a whole expression is read as an operand beside it.
					if (Peek() == ")" || Peek() == GlobalParams.ArgumentsSeparator.ToString()) { Next(); continue; }
					Expression(0);
				}
				return output.ToArray();
			}

			void SkipSpaces() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }

			string Peek()
			{
				int save = pos;
				string token = Next();
				pos = save;
				return token;
			}

			string Next()
			{
				SkipSpaces();
				if (pos >= text.Length) return null;
				char c = text[pos];
				int start = pos;
				if (char.IsDigit(c) || (c == GlobalParams.DecimalSymbol && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))
				{
					while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == GlobalParams.DecimalSymbol)) pos++;
					if (pos + 1 < text.Length && (text[pos] == 'E' || text[pos] == 'e')
						&& (char.IsDigit(text[pos + 1]) || ((text[pos + 1] == '-' || text[pos + 1] == '+') && pos + 2 < text.Length && char.IsDigit(text[pos + 2]))))
					{
						pos += 2;
						while (pos < text.Length && char.IsDigit(text[pos])) pos++;
					}
				}
				else if (c == '"')
				{
					int end = text.IndexOf('"', pos + 1);
					pos = end < 0 ? text.Length : end + 1;
				}
				else if (char.IsLetter(c) || c == '_' || c == '\'')
				{
					pos++;
					while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.')) pos++;
				}
				else pos++;
				return text.Substring(start, pos - start);
			}

			static bool IsOperand(string token)
			{
				return token != null && (char.IsLetterOrDigit(token[0]) || token[0] == '_' || token[0] == '\'' || token[0] == '"' || token[0] == '#'
					|| token[0] == GlobalParams.DecimalSymbol);
			}

			/// <summary>The precedence of a binary operator, or -1 for any other token.</summary>
			static int Binary(string token)
			{
				int prec = token == null ? 9 : Precedence(new Term(token, TermType.Operator, 2));
				return prec == 9 ? -1 : prec;
			}

			void Expression(int minPrec)
			{
				Primary();
				while (true)
				{
					string op = Peek();
					int prec = Binary(op);
					if (prec < minPrec || prec < 0) return;
					Next();
					Expression(op == "^" ? prec : prec + 1);
					output.Add(new Term(op, TermType.Operator, 2));
				}
			}

			void Primary()
			{
				string token = Peek();
				if (token == "-")
				{
					Next();
					Expression(4);
					output.Add(new Term("-", TermType.Operator, 1));
				}
				else if (token == "(")
				{
					Next();
					Expression(0);
					if (Peek() == ")") Next();
				}
				else if (IsOperand(token))
				{
					Next();
					if (char.IsLetter(token[0]) && Peek() == "(")
					{
						Next();
						int count = 0;
						if (Peek() == ")") Next();
						else
						{
							while (true)
							{
								Expression(0);
								count++;
								string sep = Next();
								if (sep != GlobalParams.ArgumentsSeparator.ToString()) break;
							}
						}
						output.Add(new Term(token, TermType.Function, count));
					}
					else output.Add(new Term(token, TermType.Symbol, 0));
				}
				else output.Add(new Term("#", TermType.Symbol, 0));
			}
		}
	}

	public static class TermsConverter
	{
		public static Term[] ToTerms(string text) { return Converter.ToTerms(text); }

		public static string ToString(Term[] terms) { return Converter.ToStringStandard(terms); }
	}

	/// <summary>Helpers on postfix arrays.</summary>
	public static class Expression
	{
		/// <summary>The index of the first term of the operand that ends at <paramref name="end"/>.</summary>
		static int OperandStart(Term[] terms, int end)
		{
			int need = 1;
			int i = end + 1;
			while (need > 0)
			{
				i--;
				if (i < 0) throw new MathException(Errors.InvalidSyntax);
				need += terms[i].ArgsCount - 1;
			}
			return i;
		}

		/// <summary>The operands of the operator or function at <paramref name="index"/>, in order.</summary>
		public static Term[][] Split(Term[] terms, int index)
		{
			var parts = new Term[terms[index].ArgsCount][];
			int end = index - 1;
			for (int k = parts.Length - 1; k >= 0; k--)
			{
				int start = OperandStart(terms, end);
				parts[k] = new Term[end - start + 1];
				Array.Copy(terms, start, parts[k], 0, parts[k].Length);
				end = start - 1;
			}
			return parts;
		}

		/// <summary>The index where <paramref name="pattern"/> first stands in <paramref name="terms"/>, or -1.</summary>
		public static int IndexOf(Term[] terms, Term[] pattern)
		{
			for (int i = 0; i + pattern.Length <= terms.Length; i++)
			{
				int k = 0;
				while (k < pattern.Length && terms[i + k] == pattern[k]) k++;
				if (k == pattern.Length) return i;
			}
			return -1;
		}
	}
}
