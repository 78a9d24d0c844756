// Stand-in for the host program's API: the regions of a worksheet (base, evaluable, holder of a
// custom canvas, math, text and area), measured and drawn plainly with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using SMath.Manager;
using SMath.Math;

namespace SMath.Control
{
	public enum ElementPosition { Above, Top }

	public interface IRegionFormatable
	{
		bool Bold { get; set; }
		bool Italic { get; set; }
		bool Underline { get; set; }
	}

	public interface IRegionForViewer
	{
		bool CreateControlContent(System.Windows.Forms.Control control, ref bool showOrdinal);
		void UpdateLayout();
	}

	public abstract class RegionBase : IComparable<RegionBase>
	{
		public Point Location { get; set; }
		public virtual Size Size { get; set; }
		public bool Border { get; set; }
		public Color TextColor { get; set; }
		public Color BackColor { get; set; }
		public Font Font { get; set; }
		public bool Focused { get; set; }
		public Document Parent { get; set; }
		public SessionProfile SessionProfile { get; private set; }

		public int FontHeight
		{
			get { return (int)System.Math.Round(Font.SizeInPoints); }
			set { Font = new Font(Font.FontFamily, value, Font.Style); }
		}

		protected RegionBase(SessionProfile sessionProfile)
		{
			SessionProfile = sessionProfile;
			TextColor = Color.Black;
			BackColor = Color.Transparent;
			Font = new Font(FontFamily.GenericSansSerif, 10f);
		}

		protected RegionBase(RegionBase region) : this(region.SessionProfile)
		{
			Location = region.Location;
			Size = region.Size;
			Border = region.Border;
			TextColor = region.TextColor;
			BackColor = region.BackColor;
			Font = region.Font;
		}

		public abstract RegionBase Clone();

		/// <summary>Measures the region into its Size.</summary>
		public virtual void PrePainter() { }

		public virtual void OnPaint(PaintEventArgs e)
		{
			if (BackColor.A > 0)
				using (var brush = new SolidBrush(BackColor)) e.Graphics.FillRectangle(brush, e.ClipRectangle);
			if (Border)
				e.Graphics.DrawRectangle(Pens.Black, e.ClipRectangle.X, e.ClipRectangle.Y, e.ClipRectangle.Width - 1, e.ClipRectangle.Height - 1);
		}

		public virtual void OnMouseDown(MouseEventArgs e) { }

		public virtual void OnMouseUp(MouseEventArgs e) { }

		public void Invalidate()
		{
			if (Parent != null) Parent.Invalidate();
		}

		/// <summary>Asks the worksheet to evaluate once the current event is handled.</summary>
		public void RequestEvaluation(bool createHistoryStep)
		{
			if (Parent == null) return;
			if (createHistoryStep) Parent.History.AddStep("Evaluation");
			Parent.RequestEvaluation();
		}

		public void CreateHistoryStep(string name)
		{
			if (Parent != null) Parent.History.AddStep(name);
		}

		public Bitmap DrawToBitmap(Color backColor, bool withFrame)
		{
			PrePainter();
			var bitmap = new Bitmap(System.Math.Max(1, Size.Width), System.Math.Max(1, Size.Height));
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.Clear(backColor);
				var bounds = new Rectangle(Point.Empty, bitmap.Size);
				OnPaint(new PaintEventArgs(g, bounds));
				if (withFrame) g.DrawRectangle(Pens.Gray, 0, 0, bitmap.Width - 1, bitmap.Height - 1);
			}
			return bitmap;
		}

		public virtual void ToXml(XmlTextWriter writer, FileParsingContext parsingContext) { }

		public virtual void FromXml(XmlTextReader reader, FileParsingContext parsingContext) { }

		/// <summary>Sheet order: top to bottom, then left to right.</summary>
		public int CompareTo(RegionBase other)
		{
			int byY = Location.Y.CompareTo(other.Location.Y);
			return byY != 0 ? byY : Location.X.CompareTo(other.Location.X);
		}

		protected static Size Measure(string text, Font font)
		{
			using (var bitmap = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(bitmap))
				return Size.Ceiling(g.MeasureString(text.Length == 0 ? " " : text, font));
		}

		/// <summary>Reads the content of the next element named <paramref name="name"/> inside the current one.</summary>
		protected static string ReadElement(XmlTextReader reader, string name)
		{
			if (reader.IsEmptyElement) return null;
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == name) return reader.ReadElementContentAsString();
				if (reader.NodeType == XmlNodeType.EndElement) return null;
			}
			return null;
		}
	}

	public abstract class RegionEvaluable : RegionBase
	{
		public bool Evaluable { get; set; }
		public string ErrorText { get; set; }

		public Rectangle InnerBounds { get { return new Rectangle(Point.Empty, Size); } }

		protected RegionEvaluable(SessionProfile sessionProfile) : base(sessionProfile) { Evaluable = true; }

		protected RegionEvaluable(RegionEvaluable region) : base(region) { Evaluable = region.Evaluable; }

		public abstract void OnEvaluation(Store store);

		protected virtual void Resize() { }

		public override void PrePainter() { Resize(); }
	}

	/// <summary>A region that holds a canvas of its own kind, with a name typed below it.</summary>
	public abstract class RegionHolder<T> : RegionEvaluable where T : RegionEvaluable
	{
		protected T canv;
		protected System.Windows.Forms.Timer dblclick = new System.Windows.Forms.Timer();

		public Term[] Terms { get; set; }
		public ElementPosition DescriptionLocation { get; set; }
		public bool FixedLayout { get; set; }
		public bool ShowDescription { get; set; }
		public string DescriptionText { get; set; }

		protected RegionHolder(SessionProfile sessionProfile) : base(sessionProfile)
		{
			canv = (T)Activator.CreateInstance(typeof(T), sessionProfile);
			Terms = new[] { new Term("#", TermType.Symbol, 0) };
			StartTimer();
		}

		protected RegionHolder(RegionHolder<T> region) : base(region)
		{
			canv = (T)region.canv.Clone();
			Terms = Array.ConvertAll(region.Terms, t => new Term(t));
			DescriptionLocation = region.DescriptionLocation;
			FixedLayout = region.FixedLayout;
			ShowDescription = region.ShowDescription;
			DescriptionText = region.DescriptionText;
			StartTimer();
		}

		void StartTimer()
		{
			dblclick.Interval = SystemInformation.DoubleClickTime;
			dblclick.Tick += (sender, e) => dblclick.Enabled = false;
		}

		public void ShowError(Exception exception, Term term)
		{
			ErrorText = exception.Message;
		}

		string Caption()
		{
			string caption = Converter.ToDisplayString(Terms);
			if (ShowDescription && !string.IsNullOrEmpty(DescriptionText)) caption += "  " + DescriptionText;
			return caption;
		}

		public override void PrePainter()
		{
			canv.PrePainter();
			Size name = Measure(Caption(), Font);
			Size error = string.IsNullOrEmpty(ErrorText) ? Size.Empty : Measure(ErrorText, Font);
			Size = new Size(System.Math.Max(canv.Size.Width, System.Math.Max(name.Width, error.Width)), canv.Size.Height + name.Height + error.Height);
		}

		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			canv.OnPaint(new PaintEventArgs(e.Graphics, new Rectangle(e.ClipRectangle.Location, canv.Size)));
			int y = e.ClipRectangle.Y + canv.Size.Height;
			using (var brush = new SolidBrush(TextColor)) e.Graphics.DrawString(Caption(), Font, brush, e.ClipRectangle.X, y);
			if (!string.IsNullOrEmpty(ErrorText))
				e.Graphics.DrawString(ErrorText, Font, Brushes.Red, e.ClipRectangle.X, y + Measure(Caption(), Font).Height);
		}

		public override void OnMouseDown(MouseEventArgs e) { canv.OnMouseDown(e); }

		public override void OnMouseUp(MouseEventArgs e) { canv.OnMouseUp(e); }

		/// <summary>The name follows the region's own content.</summary>
		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			writer.WriteElementString("name", TermsConverter.ToString(Terms));
		}

		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			string name = ReadElement(reader, "name");
			if (name != null) Terms = TermsConverter.ToTerms(name);
			PrePainter();
		}
	}

	public class TextRegion : RegionBase, IRegionFormatable
	{
		readonly Dictionary<string, string> translations = new Dictionary<string, string>();

		public string Text { get; set; }

		public TextRegion() : base(new SessionProfile()) { Text = string.Empty; }

		TextRegion(TextRegion region) : base(region)
		{
			Text = region.Text;
			foreach (var pair in region.translations) translations.Add(pair.Key, pair.Value);
		}

		public override RegionBase Clone() { return new TextRegion(this); }

		bool HasStyle(FontStyle style) { return (Font.Style & style) != 0; }

		void SetStyle(FontStyle style, bool on) { Font = new Font(Font, on ? Font.Style | style : Font.Style & ~style); }

		public bool Bold { get { return HasStyle(FontStyle.Bold); } set { SetStyle(FontStyle.Bold, value); } }
		public bool Italic { get { return HasStyle(FontStyle.Italic); } set { SetStyle(FontStyle.Italic, value); } }
		public bool Underline { get { return HasStyle(FontStyle.Underline); } set { SetStyle(FontStyle.Underline, value); } }

		public void SetTranslationValue(string text, string language = null)
		{
			translations[language ?? GlobalParams.CurLang3Letter] = text;
		}

		/// <summary>Shows the text of the current language, or else the first one given.</summary>
		public void SetCurrentValue()
		{
			string text;
			if (!translations.TryGetValue(GlobalParams.CurLang3Letter, out text))
				foreach (string value in translations.Values) { text = value; break; }
			Text = text ?? string.Empty;
			PrePainter();
		}

		public override void PrePainter() { Size = Measure(Text, Font); }

		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			using (var brush = new SolidBrush(TextColor)) e.Graphics.DrawString(Text, Font, brush, e.ClipRectangle.Location);
		}

		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			writer.WriteElementString("content", Text);
		}

		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			SetTranslationValue(ReadElement(reader, "content") ?? string.Empty);
			SetCurrentValue();
		}

		public override string ToString() { return Text; }
	}

	/// <summary>An area: its top line (collapsed or open, with a label) or its closing line.</summary>
	public class AreaRegion : RegionBase
	{
		public bool Top { get; set; }
		public bool Collapsed { get; set; }
		public string Label { get; set; }

		public AreaRegion() : base(new SessionProfile()) { Size = new Size(150, 17); }

		AreaRegion(AreaRegion region) : base(region)
		{
			Top = region.Top;
			Collapsed = region.Collapsed;
			Label = region.Label;
		}

		public override RegionBase Clone() { return new AreaRegion(this); }

		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Rectangle r = e.ClipRectangle;
			e.Graphics.DrawLine(Pens.Gray, r.X, r.Y + r.Height / 2, r.Right, r.Y + r.Height / 2);
			if (Top)
				e.Graphics.DrawString((Collapsed ? "+ " : "- ") + Label, Font, Brushes.Black, r.X, r.Y);
		}

		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			writer.WriteAttributeString("top", Top.ToString());
			writer.WriteAttributeString("collapsed", Collapsed.ToString());
			writer.WriteAttributeString("label", Label ?? string.Empty);
		}

		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			Top = bool.Parse(reader.GetAttribute("top"));
			Collapsed = bool.Parse(reader.GetAttribute("collapsed"));
			Label = reader.GetAttribute("label");
		}
	}

	/// <summary>
	/// A math expression: a definition "name:value" adds to the store; an evaluation "name=" shows
	/// the result of name in place of its right side (in the units given after "@").
	/// </summary>
	public class MathRegion : RegionEvaluable, IDisposable
	{
		public Term[] Terms { get; set; }
		public Term[] Units { get; set; }
		public OptimizationType Optimization { get; set; }
		public TextRegion Description { get; private set; }
		public ElementPosition DescriptionPosition { get; set; }
		public bool ShowDescription { get; set; }
		public int ErrorTerm { get; set; }
		public int Middle { get; private set; }

		public MathRegion() : this(new SessionProfile()) { }

		public MathRegion(SessionProfile sessionProfile) : base(sessionProfile)
		{
			Terms = new Term[0];
			ErrorTerm = -1;
		}

		MathRegion(MathRegion region) : base(region)
		{
			Terms = Array.ConvertAll(region.Terms, t => new Term(t));
			Units = region.Units;
			Optimization = region.Optimization;
			ErrorTerm = region.ErrorTerm;
			if (region.Description != null) Description = (TextRegion)region.Description.Clone();
			DescriptionPosition = region.DescriptionPosition;
			ShowDescription = region.ShowDescription;
		}

		public override RegionBase Clone() { return new MathRegion(this); }

		public void OnCommandSend(Term[] terms)
		{
			Terms = terms;
			PrePainter();
		}

		public void CreateDescription() { Description = new TextRegion(); }

		TextRegion ShownDescription { get { return ShowDescription && Description != null ? Description : null; } }

		/// <summary>
		/// The expression is measured and drawn as one line of display text. SMath Studio lays
		/// formulas out in two-dimensional notation, with stacked fractions and raised exponents.
		/// </summary>
		public override void PrePainter()
		{
			Size text = Measure(Converter.ToDisplayString(Terms), Font);
			int above = 0, width = text.Width;
			if (ShownDescription != null)
			{
				ShownDescription.PrePainter();
				above = ShownDescription.Size.Height;
				width = System.Math.Max(width, ShownDescription.Size.Width);
			}
			Size error = string.IsNullOrEmpty(ErrorText) ? Size.Empty : Measure(ErrorText, Font);
			Middle = above + text.Height / 2;
			Size = new Size(System.Math.Max(width, error.Width), above + text.Height + error.Height);
		}

		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			DrawToBitmap(e.Graphics, e.ClipRectangle.Location);
		}

		public void DrawToBitmap(Graphics graphics, Point location)
		{
			int y = location.Y;
			if (ShownDescription != null)
			{
				graphics.DrawString(ShownDescription.Text, ShownDescription.Font, Brushes.Black, location.X, y);
				y += ShownDescription.Size.Height;
			}
			string text = Converter.ToDisplayString(Terms);
			using (var brush = new SolidBrush(ErrorTerm >= 0 ? Color.Red : TextColor))
				graphics.DrawString(text, Font, brush, location.X, y);
			if (!string.IsNullOrEmpty(ErrorText))
				graphics.DrawString(ErrorText, Font, Brushes.Red, location.X, y + Measure(text, Font).Height);
		}

		public override void OnEvaluation(Store store)
		{
			if (Terms.Length == 0) return;
			Term last = Terms[Terms.Length - 1];
			if (last == new Term(":", TermType.Operator, 2))
			{
				Term[][] parts = Expression.Split(Terms, Terms.Length - 1);
				if (parts[0].Length == 1 && parts[0][0].ArgsCount == 0)
					store.AddDefinition(parts[0][0].Text, new Term[0], Entry.Create(parts[1]));
				return;
			}
			Term[] unit = null, evaluation = Terms;
			if (last == new Term("@", TermType.Operator, 2))
			{
				Term[][] parts = Expression.Split(Terms, Terms.Length - 1);
				evaluation = parts[0];
				unit = parts[1];
			}
			if (evaluation[evaluation.Length - 1] != new Term("=", TermType.Operator, 2)) return;
			Term[] left = Expression.Split(evaluation, evaluation.Length - 1)[0];
			Term[] result;
			try
			{
				if (unit == null) result = Decision.SymbolicCalculation(left, ref store);
				else
				{
					var value = Decision.NumericCalculation(left, ref store).obj;
					var size = Decision.NumericCalculation(unit, ref store).obj;
					if (!value.Units.Equals(size.Units)) throw new MathException(Errors.IncompatibleUnits);
					result = new SMath.Math.Numeric.TFraction(value.ToDouble() / size.ToDouble()).ToTerms();
				}
				ErrorTerm = -1;
			}
			catch (Exception ex)
			{
				ErrorText = ex.Message;
				result = new[] { new Term("#", TermType.Symbol, 0) };
			}
			var terms = new List<Term>(left);
			terms.AddRange(result);
			terms.Add(new Term("=", TermType.Operator, 2));
			if (unit != null)
			{
				terms.AddRange(unit);
				terms.Add(new Term("@", TermType.Operator, 2));
			}
			Terms = terms.ToArray();
		}

		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			writer.WriteElementString("input", Converter.ToStringStandard(Terms));
		}

		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			OnCommandSend(Converter.ToTerms(ReadElement(reader, "input") ?? string.Empty));
		}

		public void Dispose() { }
	}
}
