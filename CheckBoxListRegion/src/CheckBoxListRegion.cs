/*
 * Shows one slice of a matrix variable from the worksheet as a list of check boxes and defines the
 * region's own variable from the boxes the user ticks. On each evaluation it scans the store for
 * matrix-valued definitions, reloads the list from the selected one through SetData, and then
 * writes a definition built from CheckedIndices in the format chosen by Output. Most list, layout
 * and font state lives in the canvas, and the properties here forward to it. The settings and the
 * list items round-trip through ToXml/FromXml as attributes plus a ul/li element block.
 * CreateControlContent rebuilds the same list as real WinForms check boxes for a viewer form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SMath.Controls;
using SMath.Drawing;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using SMath.UI;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.CodeDom.Compiler;
namespace CheckBoxListRegion
{
    /// <summary>
    /// Binding WorksheetRegion and CheckBoxListCanvas
    /// </summary>
	public class CheckBoxListRegion : RegionHolder<CheckBoxListCanvas>, IRegionForViewer
	{	

		
		#region Fields

		/// <summary>
		/// Stays null; GetDefinitionByName puts it into the placeholder definition it returns when
		/// no name matches.
		/// </summary>
		private Entry _nullEntry = null;

		#endregion
		
		#region Properties

        /// <summary>
        /// These properties hold no state of their own; each get and set goes straight to the
        /// canvas, so the region and its drawing always see the same values.
        /// </summary>
        public List<string> AvailableItems
        {
            get
            {
                return canv.AvailableItems;
            }
            set
            {
                canv.AvailableItems = value;
            }
        }
        public string SelectedItemName
        {
            get
            {
                return canv.SelectedItemName;
            }
            set
            {
                canv.SelectedItemName = value;
            }
        }
        public List<Term[]> ListValues
        {
            get
            {
                return canv.ListValues;
            }
            set
            {
                canv.ListValues = value;
            }
        }
        /// <summary>
        /// Holds 1-based positions into ListValues. ToXml, FromXml, OnEvaluation and
        /// CreateControlContent all add or subtract one around this list.
        /// </summary>
        public List<int> CheckedIndices
        {
            get
            {
                return canv.CheckedIndices;
            }
            set
            {
                canv.CheckedIndices = value;
            }
        }
        public Orientation Layout
        {
            get
            {
                return canv.Layout;
            }
            set
            {
                canv.Layout = value;
            }
        }
        /// <summary>
        /// DefaultSplit is the user's setting, and 0 means no split. SplitEvery is the value
        /// actually used, capped at the item count, as SetData and FromXml compute it.
        /// </summary>
        public int DefaultSplit
        {
            get
            {
                return canv.DefaultSplit;
            }
            set
            {
                canv.DefaultSplit = value;
            }
        }
        public int SplitEvery
        {
            get
            {
                return canv.SplitEvery;
            }
            set
            {
                canv.SplitEvery = value;
            }
        }
        public Font TextFont
        {
            get
            {
                return canv.TextFont;
            }
            set
            {
                canv.TextFont = value;
            }
        }
        public CheckBoxListCanvas.MarkType CheckedMarks
        {
            get
            {
                return canv.CheckedMarks;
            }
            set
            {
                canv.CheckedMarks = value;
            }
        }
        /// <summary>
        /// Picks which slice of the source matrix SetData reads. Its value minus one is the
        /// starting element index, and anything larger than the second dimension value falls back
        /// to 0.
        /// </summary>
        public int InputColumn { get; set; }
        public OutputChoiches Output { get; set; }
        /// <summary>
        /// Default defines 0/1 flags for every item, Indices the checked positions, Rows the
        /// matching rows of the source, and Elements one column of those rows.
        /// </summary>
        public enum OutputChoiches
        {
            Default,
            Indices,
            Rows,
            Elements
        }
        /// <summary>
        /// Column index passed to the el function in Elements mode.
        /// </summary>
        public int OutputColumn { get; set; }

        public int NumDecimalPlaces { get; set; }

        public int NumExponentialThreshold { get; set; }
        public int NumSignificantFigures { get; set; }

        public bool NumTrailingZeros { get; set; }
        public bool NumOverrideDP { get; set; }
        public OptimizationType NumOptimization { get; set; }

        public FractionsType NumFractions { get; set; }

		#endregion

        /// <summary>
        /// A single group box per region. UpdateLayout sets its caption and CreateControlContent
        /// hosts the check-box table in it.
        /// </summary>
        GroupBox gb = new GroupBox();
        /// <summary>
        /// Initializes a new instance of the <see cref="CheckBoxListRegion"/> class.
        /// </summary>
		public CheckBoxListRegion(SessionProfile sessionProfile) : base(sessionProfile)
		{
			// The description sits to the left of the list. By default the first slice is read,
			// and in Elements mode the second column is output.
			DescriptionLocation = ElementPosition.Left;
            FixedLayout = true;
            InputColumn = 1;
            Output = OutputChoiches.Default;
            OutputColumn = 2;

            // The numeric format defaults are 15 decimal places, a threshold of 15, and no
            // significant-figure rounding because the count is 0.
            NumDecimalPlaces         = 15;
            NumExponentialThreshold  = 15;
            NumFractions             = FractionsType.Auto;
            NumOptimization          = OptimizationType.Numeric;
            NumOverrideDP            = true;
            NumSignificantFigures    = 0;
            NumTrailingZeros         = false;
		}
		/// <summary>
		/// Constructor for cloning.
		/// </summary>
		public CheckBoxListRegion(CheckBoxListRegion region) : base(region)
		{
            // Copies only the settings stored on this class; the base constructor receives the
            // source region as well.
            InputColumn = region.InputColumn;
            Output = region.Output;
            OutputColumn = region.OutputColumn;

            NumDecimalPlaces         = region.NumDecimalPlaces;
            NumExponentialThreshold  = region.NumExponentialThreshold;
            NumFractions             = region.NumFractions;
            NumOptimization          = region.NumOptimization;
            NumOverrideDP            = region.NumOverrideDP;
            NumSignificantFigures    = region.NumSignificantFigures;
            NumTrailingZeros         = region.NumTrailingZeros;
        }
		#region Methods

		/// <summary>
		/// Creates the copy of this region.
		/// </summary>
		/// <returns>Copy of region.</returns>
		public override RegionBase Clone()
		{
			return new CheckBoxListRegion(this);
		}

		/// <summary>
		/// Performs calculations of expression (and result of function).
		/// </summary>
		/// <param name="store">Value store.</param>
		public override void OnEvaluation(Store store)
		{
			// Finds the first term that is a bare "#" with no arguments. The error is only shown
			// after the list has been refreshed, so the boxes stay current even when the region is
			// invalid.
			int errorIndex = -1;
			for (int i = 0; i < Terms.Length; i++)
			{
				if (Terms[i].ArgsCount == 0 && Terms[i].Text == "#") 
				{
					errorIndex = i;
					break;
				}
			}

            // The order matters: the available names must be collected first, because
            // UpdateFromList only loads data for a name that is in that list.
            GetPossibleItemsList(store);

            UpdateFromList(AvailableItems, store);

            UpdateSize();

			if (errorIndex != -1)
			{
				ShowError(new MathException(Errors.InvalidData), Terms[errorIndex]);
				return;
			}

			// A definition is written only when the region holds exactly one identifier that is
			// neither a quoted string nor starts with a digit. Any other content reports that
			// indexing is required.
			if (Terms.Length == 1
				&& Terms[0].Type == TermType.Identifier
				&& (!(Terms[0].Text.StartsWith("\""))) && (!Char.IsDigit(Terms[0].Text[0])))
			{
                // Terms are built in postfix order: operands first, then a function term carrying
                // its argument count.
                if (Output == OutputChoiches.Elements)
                {
                    try
                    {
                        // For each checked index i this emits el(source, i, OutputColumn). The
                        // element terms are followed by the count and 1 as the two size operands
                        // of mat, which is why mat gets count + 2 arguments. With no item checked
                        // the result is the scalar 0.
                        List<Term> tl = new List<Term>();
                        if (CheckedIndices.Count > 0)
                        {
                            for (int i = 0; i < CheckedIndices.Count; i++)
                            {
                                tl.Add(new Term(SelectedItemName, TermType.Identifier, 0));
                                tl.Add(new Term(CheckedIndices[i].ToString(), TermType.Identifier, 0));
                                tl.Add(new Term(OutputColumn.ToString(), TermType.Identifier, 0));
                                tl.Add(new Term(Functions.El, TermType.Function, 3));
                            }
                            tl.Add(new Term(CheckedIndices.Count.ToString(), TermType.Identifier, 0));
                            tl.Add(new Term("1", TermType.Identifier, 0));
                            tl.Add(new Term(Functions.Mat, TermType.Function, CheckedIndices.Count + 2));

                        }
                        else
                        {
                            tl.Add(new Term("0", TermType.Identifier, 0));
                        }
                        // The expression is evaluated now, so the definition stores the resulting
                        // values rather than the el calls. A failure, such as OutputColumn being
                        // out of range, is reported as a missing column.
                        var t = Computation.SymbolicCalculation(tl.ToArray(), ref store) as Term[];
                        store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(t));
                    }
                    catch
                    {
                        ShowError(new Exception(string.Format("Column {0} not found.", OutputColumn)), Term.Empty);
                    }
                }
                else if (Output == OutputChoiches.Rows)
                {
                    // Same layout as Elements, but it emits row(source, i), so each entry of the
                    // result is a whole row of the source.
                    List<Term> tl = new List<Term>();
                    if (CheckedIndices.Count > 0)
                    {
                        for (int i = 0; i < CheckedIndices.Count; i++)
                        {
                            tl.Add(new Term(SelectedItemName, TermType.Identifier, 0));
                            tl.Add(new Term(CheckedIndices[i].ToString(), TermType.Identifier, 0));
                            tl.Add(new Term(Functions.Row, TermType.Function, 2));
                        }
                        tl.Add(new Term(CheckedIndices.Count.ToString(), TermType.Identifier, 0));
                        tl.Add(new Term("1", TermType.Identifier, 0));
                        tl.Add(new Term(Functions.Mat, TermType.Function, CheckedIndices.Count + 2));

                    }
                    else
                    {
                        tl.Add(new Term("0", TermType.Identifier, 0));
                    }
                    var t = Computation.SymbolicCalculation(tl.ToArray(), ref store) as Term[];
                    store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(t));
                }
                else if (Output == OutputChoiches.Indices)
                {
                    // With checked {2, 4} this yields the terms 2, 4, 2, 1 and mat with 4
                    // arguments. Nothing is evaluated here; the literal indices are stored
                    // directly.
                    List<Term> tl = new List<Term>();
                    if (CheckedIndices.Count > 0)
                    {
                        for (int i = 0; i < CheckedIndices.Count; i++)
                        {
                            tl.Add(new Term(CheckedIndices[i].ToString(), TermType.Identifier, 0));
                        }
                        tl.Add(new Term(CheckedIndices.Count.ToString(), TermType.Identifier, 0));
                        tl.Add(new Term("1", TermType.Identifier, 0));
                        tl.Add(new Term(Functions.Mat, TermType.Function, CheckedIndices.Count + 2));

                    }
                    else
                    {
                        tl.Add(new Term("0", TermType.Identifier, 0));
                    }

                    store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(tl.ToArray()));
                }
                else
                {
                    // One flag per list item, in list order. With 3 items and checked {2} the
                    // terms are 0, 1, 0, 3, 1 and mat with 5 arguments.
                    List<Term> tl = new List<Term>();
                    for (int i = 1; i <= ListValues.Count; i++)
                    {
                        tl.Add(new Term(CheckedIndices.Contains(i) ? "1" : "0", TermType.Identifier, 0));
                    }
                    tl.Add(new Term(ListValues.Count.ToString(), TermType.Identifier, 0));
                    tl.Add(new Term("1", TermType.Identifier, 0));
                    tl.Add(new Term(Functions.Mat, TermType.Function, ListValues.Count + 2));
                    store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(tl.ToArray()));
                }
            }
			else
			{
                ShowError(new MathException(Errors.OperandRequiresIndexing), Term.Empty);
			}
		}

		/// <summary>
		/// Renders this region.
		/// </summary>
		public override void OnPaint(PaintEventOptions e)
		{
            // Focus and text colour are pushed to the canvas before the base paint, which draws
            // it.
            canv.IsFocused = Focused;
            canv.TextColor = TextColor;
            base.OnPaint(e);

            // A region that is not evaluable gets a small 6×6 black square near the top-right of
            // the clip rectangle.
            if (!Evaluable)
            {
                e.Graphics.FillRectangle(
                  ColorBrushes.Black,
                  e.ClipRectangle.Right - 4,
                  e.ClipRectangle.Y - 2,
                  6, 6);
            }
		}
		/// <summary>
		/// Handles mouse down event.
		/// </summary>
		public override void OnMouseDown(MouseEventOptions e)
		{
            // CheckHover sets MouseOverIndex. A non-zero value means the click landed on an item,
            // so a re-evaluation or repaint is triggered.
            canv.CheckHover(e);
            if (canv.MouseOverIndex != 0)
            {
                CallEvaluation();
            }

            // Double-click detection: the first click inside the canvas enables dblclick. A second
            // click while it is still enabled disables it and opens the settings dialog.
            Rectangle rect = new Rectangle(new Point(1,1), canv.Size);

            if(rect.Contains((int)e.Location.X, (int)e.Location.Y))
            {
                if(!dblclick.Enabled)
                {
                    dblclick.Enabled = true;
                }
                else
                {
                    dblclick.Enabled = false;
                    SettingsDialog();
                }
            }

			base.OnMouseDown(e);
		}

		/// <summary>
		/// Deserializes the region from XML (replacement for IXmlSerializable implementated by base class)
		/// </summary>
		/// <param name="reader">.</param>
		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
            // These attributes are required. A missing one makes Int32.Parse, Enum.Parse or
            // Boolean.Parse throw, and markType is the only optional attribute.
            SelectedItemName = reader.GetAttribute("input");
            Layout = (Orientation)Enum.Parse(typeof(Orientation), reader.GetAttribute("layout"));
            DefaultSplit = Int32.Parse(reader.GetAttribute("split"));
            InputColumn = Int32.Parse(reader.GetAttribute("inputColumn"));
            Output = (OutputChoiches)Enum.Parse(typeof(OutputChoiches), reader.GetAttribute("output"));
            OutputColumn = Int32.Parse(reader.GetAttribute("outputColumn"));

            var cvt = new FontConverter();
            // The font is read with the invariant converter, which matches
            // ConvertToInvariantString in ToXml.
            TextFont = (Font)cvt.ConvertFromInvariantString(reader.GetAttribute("font"));

            NumOptimization         = (OptimizationType)    Enum.Parse(typeof(OptimizationType),     reader.GetAttribute("optimization"));
            NumDecimalPlaces        =                       Int32.Parse(reader.GetAttribute("decimalPlaces"));
            NumExponentialThreshold =                       Int32.Parse(reader.GetAttribute("exponentialThreshold"));
            NumSignificantFigures   =                       Int32.Parse(reader.GetAttribute("significantFigures"));
            NumFractions            = (FractionsType)       Enum.Parse(typeof(FractionsType),        reader.GetAttribute("fractions"));
            NumTrailingZeros        =                       Boolean.Parse(reader.GetAttribute("trailingZeros"));
            NumOverrideDP           =                       Boolean.Parse(reader.GetAttribute("overrideDP"));



            if (reader.GetAttribute("markType") != null)
            {
                CheckedMarks = (CheckBoxListCanvas.MarkType)Enum.Parse(typeof(CheckBoxListCanvas.MarkType), reader.GetAttribute("markType"));
            }
            

            // Reads li elements until the closing ul. Each item's checked flag is recorded against
            // its 1-based position, and the position counter rises only for li elements.
            ListValues = new List<Term[]>();
            int index = 1;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "li")
                {
                    if(Boolean.Parse(reader.GetAttribute("checked")))
                        {
                            // Appends to the existing CheckedIndices rather than replacing it.
                            CheckedIndices.Add(index);
                        }
                    string _s = reader.ReadElementContentAsString();
                    ListValues.Add(TermsConverter.ToTerms(_s));
                    index++;
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ul")
                {
                    break;
                }
            }
            // Seeds the available names with the saved source alone, so the selection can be shown
            // before the first evaluation rebuilds the list from the store.
            AvailableItems = new List<string>();
            AvailableItems.Add(SelectedItemName);
            // For example, DefaultSplit 4 with 10 items gives 4, while DefaultSplit 0 puts all 10
            // items in one run.
            SplitEvery = (DefaultSplit == 0) ? ListValues.Count : System.Math.Min(DefaultSplit, ListValues.Count);


            canv.CalculateCellsSizes();
			// The base reads the rest of the element only after this method has consumed the ul
			// block.
			base.FromXml(reader, parsingContext);
		}

        /// <summary>
        /// Serializes the region to XML (replacement for IXmlSerializable implementated by base class).
        /// </summary>
        /// <param name="writer">.</param>
        public override void ToXml(System.Xml.XmlTextWriter writer, FileParsingContext parsingContext)
        {
            // Every attribute must be written before WriteStartElement("ul"), because XML
            // attributes cannot follow child content.
            writer.WriteAttributeString("input", SelectedItemName);
            writer.WriteAttributeString("inputColumn", InputColumn.ToString());
            writer.WriteAttributeString("output", Output.ToString());
            writer.WriteAttributeString("outputColumn", OutputColumn.ToString());

            var cvt = new FontConverter();
            writer.WriteAttributeString("font", cvt.ConvertToInvariantString(TextFont));
            writer.WriteAttributeString("layout", Layout.ToString());
            writer.WriteAttributeString("split", DefaultSplit.ToString());
            writer.WriteAttributeString("markType", CheckedMarks.ToString());

            writer.WriteAttributeString("optimization",         NumOptimization.ToString());
            writer.WriteAttributeString("decimalPlaces",        NumDecimalPlaces.ToString());
            writer.WriteAttributeString("exponentialThreshold", NumExponentialThreshold.ToString());
            writer.WriteAttributeString("significantFigures",   NumSignificantFigures.ToString());
            writer.WriteAttributeString("fractions",            NumFractions.ToString());
            writer.WriteAttributeString("trailingZeros",        NumTrailingZeros.ToString());
            writer.WriteAttributeString("overrideDP",           NumOverrideDP.ToString());

            writer.WriteStartElement("ul");
            for (int i = 0; i < ListValues.Count; i++)
            {
                writer.WriteStartElement("li");
                // Position i + 1 converts the 0-based loop index to the 1-based CheckedIndices.
                // The lower-case "true"/"false" is read back by Boolean.Parse in FromXml.
                writer.WriteAttributeString("checked", CheckedIndices.Contains(i + 1).ToString().ToLowerInvariant());
                string tmp = TermsConverter.ToString(ListValues[i]);
                writer.WriteValue(tmp);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            base.ToXml(writer, parsingContext);
        }

        /// <summary>
        /// CheckBoxList Region data update from user defined array list. 
        /// </summary>
        /// <param name="entry">Array passed to region for visualisation.</param>
        public void SetData(Entry entry, Store store)
        {
            // Evaluates the source and, if its last term is sys, renames it to mat so both are
            // read the same way. The trailing terms are then the two size values and the function
            // term.
            Term[] data = Computation.SymbolicCalculation(entry, store).ToTerms();
            if (data[data.Length - 1].Text == Functions.Sys)
            {
                data[data.Length - 1].Text = Functions.Mat;
            }

            // The term third from the end is stored as columns and the second from the end as
            // rows. Together they bound the loop and set its stride.
            int columns = int.Parse(data[data.Length - 3].Text);
            int rows = int.Parse(data[data.Length - 2].Text);

            int count = ListValues.Count;

            // InputColumn 2 with rows 2 gives startIndex 1. If InputColumn exceeds rows, reading
            // starts at element 0.
            int startIndex = (InputColumn <= rows) ? InputColumn - 1 : 0;
            ListValues.Clear();

            // Splits the postfix data into one term array per operand of the final function term,
            // so temp_Terms[i] is the i-th element.
            Term[][] temp_Terms = SMath.Manager.Expression.Split(data, data.Length - 1);

            OptimizationType userDefined_optimization = store.Optimization;
            // The store is switched to numeric optimization while the elements are formatted, then
            // set back to the user's choice afterwards.
            store.Optimization = OptimizationType.Numeric;

            // Visits every rows-th element from startIndex. With columns 3, rows 2 and startIndex
            // 1, it reads elements 1, 3 and 5.
            for (int i = startIndex; i < columns * rows; i += rows)
            {
                // For an element written as a quoted string starting with S:, the text between
                // that prefix and the closing quote becomes the item. An empty or failing string
                // becomes "#".
                if(temp_Terms[i].Length == 1 && temp_Terms[i][0].Text.StartsWith("\"S:"))
                {
                    try
                    {
                        string return_Text = temp_Terms[i][0].Text.Substring(3, temp_Terms[i][0].Text.Length - 4);
                        if(return_Text == string.Empty)
                            return_Text = "#";
                        ListValues.Add(TermsConverter.ToTerms(return_Text));
                    }
                    catch
                    {
                        ListValues.Add(new Term[] {new Term("#", TermType.Identifier, 0)});
                    }
                }
                else if (NumOptimization == OptimizationType.Numeric)
                {
                    try
                    {
                        // When significant figures replace the decimal places, 15 places are used
                        // and trailing zeros are turned off, so the rounding below alone decides
                        // the digits.
                        int decimalPlaces = NumOverrideDP && NumSignificantFigures > 0 ? 15 : NumDecimalPlaces;
                        bool trailingZeros = !NumOverrideDP || NumSignificantFigures <= 0 ? NumTrailingZeros : false;

                        TNumber tn = SMath.Math.Numeric.Expression.Calculate(temp_Terms[i], store);
                        if (NumSignificantFigures > 0)
                        {
                            double d = tn.obj.ToDouble();
                            if (d != 0)
                            {
                                MItem units = tn.obj.Units;
                                // mult is the next power of ten above |d|. For d = 1234.5 and 2
                                // figures: log10 gives 3.09, floor plus one is 4, mult is 10000,
                                // 0.12345 rounds to 0.12, and the result is 1200. Zero is skipped
                                // because Log10(0) is undefined, and the units are reattached.
                                double mult = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(System.Math.Abs(d))) + 1);
                                d = mult * System.Math.Round(d / mult, NumSignificantFigures);
                                tn.obj = new TFraction(d);
                                tn.obj.Units = units;
                            }
                        }
                        ListValues.Add(tn.obj.ToTerms(decimalPlaces, NumExponentialThreshold, NumFractions, trailingZeros, false, MidpointRounding.ToEven));
                    }
                    catch
                    {
                        ListValues.Add(temp_Terms[i]);
                    }
                }
                else
                {
                    ListValues.Add(temp_Terms[i]);
                }
            }
            // restore user optimization
            store.Optimization = userDefined_optimization;

            // The checks are dropped only when the item count changes. The split is recomputed at
            // the same time so it stays within the new count.
            if (count != ListValues.Count)
            {
                CheckedIndices.Clear();
                SplitEvery = (DefaultSplit == 0) ? ListValues.Count : System.Math.Min(DefaultSplit, ListValues.Count);
            }
        }

		/// <summary>
		/// Updates editor and canvas size.
		/// </summary>
		public void UpdateSize()
		{
            

			// Recomputes the cell sizes and re-lays out the region before invalidating, so the new
			// canvas size is used.
			canv.CalculateCellsSizes();

            PrePainter();

			// for update canvas size
			Invalidate();
		}
        /// <summary>
        /// Call Region.OnEvaluation for updating it state.
        /// </summary>
		public void CallEvaluation()
		{
			// Evaluates only when the region is evaluable and automatic recalculation is on.
			// Otherwise it just repaints.
			if (Evaluable && GlobalProfile.IsAutoReCalc)
			{
				RequestEvaluation(true);
			}
			else
			{
				Invalidate();
			}
		}

        private Definition GetDefinitionByName(Store store, string varName, bool isFunction, Term[] defaultValue)
        {
            // Searches from the newest definition backwards, so the latest definition of a name
            // wins. If nothing matches, a placeholder built from defaultValue is returned.
            Definition res = new Definition("", defaultValue, _nullEntry);
            for (int i = store.Count - 1; i >= 0; i--)
            {
                if (store[i].IsFunction == isFunction && store[i].Name == varName)
                {
                    res = store[i];
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Update for CheckBoxList Region from dropdown Variable Source
        /// </summary>
        /// <param name="options"></param>
        /// <param name="store"></param>
        private void UpdateFromList(List<string> options, Store store)
        {
            // Loads data only when the selected name is still offered as a matrix source.
            // Otherwise the canvas is cleared, so a deleted or redefined source empties the list.
            if (!string.IsNullOrEmpty(SelectedItemName))
            {
                if (options.Contains(SelectedItemName))
                {
                    Entry e = GetDefinitionByName(store, SelectedItemName, false, new Term[0]).Result;
                    SetData(e, store);
                }
                else
                    canv.CleanData();
            }
            else
                canv.CleanData();

        }

        /// <summary>
        /// Collects the names of the matrix variables available as a source.
        /// </summary>
        /// <param name="store"></param>
        private void GetPossibleItemsList(Store store)
        {
            // Walks the store from newest to oldest. The outputs list records names already seen,
            // so only the latest definition of a name decides whether it is offered. A name whose
            // latest value is not a mat or sys function is excluded even if an older definition
            // was a matrix.
            AvailableItems = new List<string>();
            List<string> outputs = new List<string>();

            for (int i = store.Count - 1; i > -1; i--)
            {
                if (store[i].Result != null && store[i].Result.Items.Length > 0)
                {
                    if (!outputs.Contains(store[i].Name))
                    {
                        if (store[i].Result.Type == TermType.Function) // variable or function returns Function 
                        {
                            if (store[i].Result.Text == Functions.Mat || store[i].Result.Text == Functions.Sys)
                            {
                                AvailableItems.Add(store[i].Name);
                            }
                        }
                        outputs.Add(store[i].Name);
                    }
                }
            }
        }

        /// <summary>
        /// Set up a dialog.
        /// </summary>
        public void SettingsDialog()
        {
            FormSettings dlg = new FormSettings(this);

            // OK records an undo step. Cancel restores the listed settings from the dialog's
            // backup copy and re-evaluates.
            if(dlg.ShowDialog() == DialogResult.OK)
            {
                CreateHistoryStep("Control's Settings");
            }
            else
            {
                SelectedItemName = dlg.RegionBackup.SelectedItemName;
                CheckedIndices = dlg.RegionBackup.CheckedIndices;
                Layout = dlg.RegionBackup.Layout;
                DefaultSplit = dlg.RegionBackup.DefaultSplit;
                SplitEvery = dlg.RegionBackup.SplitEvery;
                TextFont = dlg.RegionBackup.TextFont;
                CheckedMarks = dlg.RegionBackup.CheckedMarks;
                NumDecimalPlaces        =   dlg.RegionBackup.NumDecimalPlaces;
                NumExponentialThreshold =   dlg.RegionBackup.NumExponentialThreshold;
                NumFractions            =   dlg.RegionBackup.NumFractions;
                NumOptimization         =   dlg.RegionBackup.NumOptimization;
                NumOverrideDP           =   dlg.RegionBackup.NumOverrideDP;
                NumSignificantFigures   =   dlg.RegionBackup.NumSignificantFigures;
                NumTrailingZeros        =   dlg.RegionBackup.NumTrailingZeros;
                CallEvaluation();
            }
        }
        #endregion

        public void UpdateLayout()
        {
            // The caption is the description when one is shown, otherwise the region's variable
            // name.
            if (ShowDescription && !String.IsNullOrEmpty(DescriptionText))
            {
                gb.Text = DescriptionText;
            }
            else
            {
                gb.Text = Terms[0].Text;
            }
        }

        /// <summary>
        /// Creates the CheckBox collection content in a given control.
        /// </summary>
        /// <param name="control">The control into which the content will be hosted.</param>
        /// <param name="showOrdinal">Not used.</param>
        /// <returns>Always <c>true</c>.</returns>
        public bool CreateControlContent(Control control, ref bool showOrdinal)
        {

            // Builds the check boxes only for an evaluable region with no error. Otherwise it
            // returns an empty control.
            if (Evaluable && String.IsNullOrEmpty(ErrorText))
            {
                TableLayoutPanel tlp = new TableLayoutPanel();
                // Horizontal fills rows of SplitEvery items. With 7 items and SplitEvery 3, the
                // grid is 3 by 3, and item index 5 goes to row 1, column 2. Vertical fills
                // columns, so the same item goes to column 1, row 2.
                if (Layout == Orientation.Horizontal)
                {
                    tlp.ColumnCount = SplitEvery;
                    tlp.RowCount = (int)System.Math.Ceiling(((double)ListValues.Count) / SplitEvery);
                }
                else
                {
                    tlp.RowCount = SplitEvery;
                    tlp.ColumnCount = (int)System.Math.Ceiling(((double)ListValues.Count) / SplitEvery);
                }

                for (int i = 0; i < ListValues.Count; i++)
                {
                    int r, c;
                    if (Layout == Orientation.Horizontal)
                    {
                        r = i / SplitEvery;
                        c = i % SplitEvery;
                    }
                    else
                    {
                        c = i / SplitEvery;
                        r = i % SplitEvery;
                    }
                    CheckBox cb = new CheckBox();

                    // A quoted string item is shown as plain text with its surrounding quotes
                    // removed. Any other value is rendered as math into a bitmap used as the box's
                    // image.
                    if (ListValues[i].Length == 1 && ListValues[i][0].Text.StartsWith("\""))
                    {
                        cb.Text = ListValues[i][0].Text.Substring(1, ListValues[i][0].Text.Length - 2);
                    }
                    else
                    {
                        // gather Font from Checkbox
                        MathRegion mathRegion = new MathRegion(SessionProfile);
                        // The math rendering uses the check box's own font and colour, so the
                        // image matches the plain-text items.
                        mathRegion.Font = new FontInfo(
                                        cb.Font.Name,
                                        cb.Font.Size,
                                        cb.Font.Style);
                        mathRegion.BackColor = Color.Transparent;
                        mathRegion.TextColor = cb.ForeColor;
                        // render the value and show "#" if it fails
                        try
                        {
                            mathRegion.Terms = ListValues[i];
                            mathRegion.PrePainter();
                        }
                        catch
                        {
                            mathRegion.Terms = new Term[] { new Term("#", TermType.Identifier, 0) };
                            mathRegion.ErrorTerm = 0;
                            mathRegion.PrePainter();
                        }

                        cb.Image = (Bitmap)mathRegion.DrawToBitmap(
                            Control.DefaultBackColor, false).Unwrap<System.Drawing.Bitmap>();
                        // Adds height for the rendered image.
                        cb.Height += 4;
                        mathRegion.Dispose();
                    }
                    cb.AutoSize = true;
                    cb.Anchor = System.Windows.Forms.AnchorStyles.Left;
                    cb.Padding = new System.Windows.Forms.Padding(5, 5, 5, 5);
                    cb.Checked = CheckedIndices.Contains(i+1);
                    // The Tag carries the 1-based position that the handler adds to or removes
                    // from CheckedIndices.
                    cb.Tag = i + 1;
                    // cb is declared inside the loop, so each handler sees its own box. Every
                    // toggle updates CheckedIndices and requests a re-evaluation.
                    cb.CheckedChanged += delegate(object s, EventArgs ev) { 
                        // capture iteration member
                        if (cb.Checked)
                        {
                            CheckedIndices.Add((int)cb.Tag);
                        }
                        else
                        {
                            CheckedIndices.Remove((int)cb.Tag);
                        }
                        RequestEvaluation(false);
                    };
                    tlp.Controls.Add(cb, c, r);
                }

                tlp.AutoSize = true;
                tlp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                tlp.Padding = new System.Windows.Forms.Padding(10, 16, 10, 10);

                tlp.Anchor = System.Windows.Forms.AnchorStyles.Top;

                tlp.BackColor = Color.Transparent;

                // Overwrites any caption UpdateLayout may have set with the variable name.
                gb.Text = Terms[0].Text;
                gb.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                gb.Dock = DockStyle.Fill;
                gb.Controls.Add(tlp);

                // The sizing below reaches the table through Controls[0].Controls[0], which
                // assumes the group box is the control's first child. The table is centred
                // horizontally in the control.
                control.Controls.Add(gb);
                // shrink form
                control.Height = tlp.Height;
                control.Width = System.Math.Max(tlp.Width, control.Width);
                control.Controls[0].Controls[0].Left = (control.Width - tlp.Width) / 2;
                return true;
            }
            else
            {
                control.Size = new Size(0, 0);
                // bypass the invalid height error in RegionForViewer.CreateForm
                control.Height -= 5;
                return true;
            }
        }
    }
}
