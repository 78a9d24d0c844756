/*
 * Provides a worksheet region that shows the rows of one column of a chosen matrix as a grid of
 * check boxes and turns the ticks into a value assigned to the region's variable. On each
 * evaluation, OnEvaluation rebuilds the list of matrix names from the store, reloads the entries
 * through UpdateFromList and SetData, then defines the variable as a 0/1 vector, an index vector,
 * selected rows or selected cells, depending on Output. The canvas holds the list state: item
 * values, one-based checked positions, layout and font. The number settings here only shape how
 * numeric cells become display terms. FromXml and ToXml keep the same attribute names so a saved
 * region reloads with its ticks.
 */
using SMath.Control;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace CheckBoxListRegion
{
    /// <summary>
    /// Core class of CheckBoxList SMath Studio region plug-in.        
    /// </summary>
    public class CheckBoxList : RegionHolder<CheckBoxListCanvas>, IRegionForViewer
    {
        #region Members
        /// <summary>
        /// Handed to GetDefinitionByName as the result of the fallback definition it returns when
        /// no store entry matches.
        /// </summary>
        private Entry _nullEntry;
        #endregion

        #region Properties

        /// <summary>
        /// Each property from here through CheckedMarks forwards its get and set to the canvas, so
        /// the canvas is the single holder of list state and this class adds output and
        /// number-format settings.
        /// </summary>
        public List<string> AvailableItems
        {
            get { return canv.AvailableItems; }
            set { canv.AvailableItems = value; }
        }

        public string SelectedItemName
        {
            get { return canv.SelectedItemName; }
            set { canv.SelectedItemName = value; }
        }

        public List<Term[]> ListValues
        {
            get { return canv.ListValues; }
            set { canv.ListValues = value; }
        }

        /// <summary>
        /// One-based positions into ListValues: position 1 is ListValues[0], as ToXml,
        /// CreateControlContent and the default output all test Contains(i + 1).
        /// </summary>
        public List<int> CheckedIndices
        {
            get { return canv.CheckedIndices; }
            set { canv.CheckedIndices = value; }
        }

        public Orientation Layout
        {
            get { return canv.Layout; }
            set { canv.Layout = value; }
        }

        public int DefaultSplit
        {
            get { return canv.DefaultSplit; }
            set { canv.DefaultSplit = value; }
        }

        public int SplitEvery
        {
            get { return canv.SplitEvery; }
            set { canv.SplitEvery = value; }
        }

        public Font TextFont
        {
            get { return canv.TextFont; }
            set { canv.TextFont = value; }
        }

        public CheckBoxListCanvas.MarkType CheckedMarks
        {
            get { return canv.CheckedMarks; }
            set { canv.CheckedMarks = value; }
        }

        /// <summary>
        /// One-based column of the selected matrix that SetData reads the entries from; a value
        /// above the matrix's column count falls back to the first column.
        /// </summary>
        public int InputColumn { get; set; }

        public OutputChoiches Output { get; set; }

        /// <summary>
        /// Chooses what OnEvaluation defines: Default gives a 0/1 vector over all items, Indices
        /// the checked positions, Rows the matching matrix rows, Elements the cells at
        /// OutputColumn.
        /// </summary>
        public enum OutputChoiches { Default, Indices, Rows, Elements }

        /// <summary>
        /// One-based column passed to el for each checked row when Output is Elements.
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
        /// Group box reused by CreateControlContent as the frame around the check-box table, with
        /// its caption set there and in UpdateLayout.
        /// </summary>
        private GroupBox gb = new GroupBox();

        #region Constructors
        /// <summary>
        /// Sets the defaults for a new region: the description above the region, entries from
        /// column 1, a Boolean vector as output, cells from column 2 when Elements is chosen, and
        /// numbers shown to 15 decimal places with no significant-figure rounding.
        /// </summary>
        public CheckBoxList(SessionProfile sessionProfile) : base(sessionProfile)
        {
            DescriptionLocation = ElementPosition.Top;
            FixedLayout = true;
            
            InputColumn = 1;
            Output = OutputChoiches.Default;
            OutputColumn = 2;

            NumDecimalPlaces = 15;
            NumExponentialThreshold = 15;
            NumFractions = FractionsType.Off;
            NumOptimization = OptimizationType.Numeric;
            NumOverrideDP = true;
            NumSignificantFigures = 0;
            NumTrailingZeros = false;
        }

        /// <summary>
        /// Copies the settings stored in this class's own auto-properties from the region given;
        /// this is the constructor Clone uses.
        /// </summary>
        public CheckBoxList(CheckBoxList region) : base(region)
        {
            InputColumn = region.InputColumn;
            Output = region.Output;
            OutputColumn = region.OutputColumn;

            NumDecimalPlaces = region.NumDecimalPlaces;
            NumExponentialThreshold = region.NumExponentialThreshold;
            NumFractions = region.NumFractions;
            NumOptimization = region.NumOptimization;
            NumOverrideDP = region.NumOverrideDP;
            NumSignificantFigures = region.NumSignificantFigures;
            NumTrailingZeros = region.NumTrailingZeros;
        }
        #endregion

        #region Methods
        public override RegionBase Clone()
        {
            return new CheckBoxList(this);
        }
        #endregion

        /// <summary>
        /// Recomputes the list and the output definition each time the worksheet evaluates this
        /// region.
        /// </summary>
        public override void OnEvaluation(Store store)
        {
            //Check if there are some errors
            int errorIndex = -1;
            // A term with text "#" and no arguments marks a place the user left empty; the first
            // one found is reported as invalid syntax.
            for (int i = 0; i < Terms.Length; i++)
            {
                if ((Terms[i].ArgsCount == 0) && (Terms[i].Text == "#"))
                {
                    errorIndex = i;
                    break;
                }
            }

            //Update the info in the control
            GetPossibleItemsList(store);
            // The list and its size are refreshed before any error branch below, so the check
            // boxes follow the matrix even when the region's own input is rejected.
            UpdateFromList(AvailableItems, store);
            UpdateSize();

            //Check if the input does not have an error
            if (errorIndex != -1)
            {
                ShowError(new MathException(Errors.InvalidSyntax), Terms[errorIndex]);
            }
            //Check if the input is in a correct form
            else if ((Terms.Length == 1) && (Terms[0].Type == TermType.Variable) && !Terms[0].Text.StartsWith("\"") && !char.IsDigit(Terms[0].Text[0]))
            {
                if (Output == OutputChoiches.Elements)
                {
                    //Create a function that will return the elements (cell) of a matrix that depends on the selection
                    //mat(select(1),select(3),itm(3)) with sheet indices 1 & 3

                    //Create a function arguments
                    try
                    {
                        // Terms are built in postfix order: each el gets three operands ahead of
                        // it, and mat takes the items followed by the row and column counts.
                        // Checked indices {1,3} with OutputColumn 2 give el(M,1,2), el(M,3,2), 2,
                        // 1, mat, a 2×1 column of cells.
                        var args = new List<Term>();
                        if (CheckedIndices.Count > 0)
                        {
                            for (int i = 0; i < CheckedIndices.Count; i++)
                            {
                                args.Add(new Term(SelectedItemName, TermType.Variable));
                                args.Add(new Term(CheckedIndices[i].ToString(), TermType.Variable));
                                args.Add(new Term(OutputColumn.ToString(), TermType.Variable));
                                args.Add(new Term(Functions.El, TermType.Function, 3));
                            }
                            args.Add(new Term(CheckedIndices.Count.ToString(), TermType.Variable));
                            args.Add(new Term("1", TermType.Variable));
                            args.Add(new Term(Functions.Mat, TermType.Function, CheckedIndices.Count + 2));
                        }
                        else
                        {
                            // With nothing ticked, the variable is defined as the scalar 0 instead
                            // of an empty matrix.
                            args.Add(new Term("0", TermType.Variable));
                        }

                        //Calculate the result
                        var res = SMath.Math.Decision.SymbolicCalculation(args.ToArray(), ref store);
                        store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(res));
                    }
                    catch
                    {
                        // Any failure while building or evaluating the cells is reported as the
                        // output column not being found, quoting OutputColumn.
                        ShowError(new Exception(string.Format("Column {0} not found.", OutputColumn)), Term.Empty);
                    }

                    return;
                }
                else if (Output == OutputChoiches.Rows)
                {
                    //Create a function that will return the rows of a matrix that depends on the selection
                    //mat(select(1),row(2,3))
                    var args = new List<Term>();
                    if (CheckedIndices.Count > 0)
                    {
                        for (int i = 0; i < CheckedIndices.Count; i++)
                        {
                            args.Add(new Term(SelectedItemName, TermType.Variable));
                            args.Add(new Term(CheckedIndices[i].ToString(), TermType.Variable));
                            args.Add(new Term(Functions.Row, TermType.Function, 2));
                        }
                        args.Add(new Term(CheckedIndices.Count.ToString(), TermType.Variable));
                        args.Add(new Term("1", TermType.Variable));
                        args.Add(new Term(Functions.Mat, TermType.Function, CheckedIndices.Count + 2));
                    }
                    else
                    {
                        args.Add(new Term("0", TermType.Variable));
                    }

                    //Calculate the result
                    var res = SMath.Math.Decision.SymbolicCalculation(args.ToArray(), ref store);
                    store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(res));

                    return;
                }
                else if (Output == OutputChoiches.Indices)
                {
                    //Create a vector of the checked indices
                    //[1,4]
                    var args = new List<Term>();
                    if (CheckedIndices.Count > 0)
                    {
                        for (int i = 0; i < CheckedIndices.Count; i++)
                        {
                            args.Add(new Term(CheckedIndices[i].ToString(), TermType.Variable));
                        }
                        args.Add(new Term(CheckedIndices.Count.ToString(), TermType.Variable));
                        args.Add(new Term("1", TermType.Variable));
                        args.Add(new Term(Functions.Mat, TermType.Function, CheckedIndices.Count + 2));
                    }
                    else
                    {
                        args.Add(new Term("0", TermType.Variable));
                    }

                    //Add the result
                    store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(args.ToArray()));

                    return;
                }
                else //Default settings - Boolean vector
                {
                    // One entry per list item, 1 when its one-based position is checked: three
                    // items with only the second ticked give 0, 1, 0, 3, 1, mat.
                    var args = new List<Term>();

                    //Create a function that will return the boolean list
                    //[true,false,false,true,false,false]
                    for (int i = 1; i <= ListValues.Count; i++)
                    {
                        args.Add(new Term(CheckedIndices.Contains(i) ? "1" : "0", TermType.Variable));
                    }
                    args.Add(new Term(ListValues.Count.ToString(), TermType.Variable));
                    args.Add(new Term("1", TermType.Variable));
                    args.Add(new Term(Functions.Mat, TermType.Function, ListValues.Count + 2));

                    //Add the result

                    store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(args.ToArray()));

                    return;
                }
            }
            else
            {
                // Reached when the region's input is not a single plain variable name.
                ShowError(new MathException(Errors.Change), Term.Empty);
            }

        }

        /// <summary>
        /// Passes focus and text colour to the canvas before the base class paints it.
        /// </summary>
        public override void OnPaint(PaintEventArgs e)
        {
            canv.IsFocused = Focused;
            canv.TextColor = TextColor;

            base.OnPaint(e);

            // A region excluded from evaluation gets a small 6×6 black square near the top-right
            // corner of the painted area.
            if (!Evaluable)
                e.Graphics.FillRectangle(Brushes.Black, e.ClipRectangle.Right - 4, e.ClipRectangle.Y - 2, 6, 6);
        }

        /// <summary>
        /// A press over a check box toggles it through the canvas and triggers evaluation; pressing
        /// the region while dblclick is already enabled opens the settings dialog.
        /// </summary>
        public override void OnMouseDown(MouseEventArgs e)
        {
            canv.CheckHover(e);
            // MouseOverIndex is 0 when CheckHover found no item under the pointer, so clicks
            // between items do not re-evaluate.
            if (canv.MouseOverIndex != 0)
                CallEvaluation();

            // The hit rectangle starts at (1,1) and has the canvas's size.
            var entirePicture = new Rectangle(new Point(1, 1), canv.Size);

            if (entirePicture.Contains(e.Location))
            {
                // The first press only enables dblclick; a press while it is still enabled
                // disables it and opens the dialog.
                if (!dblclick.Enabled)
                {
                    dblclick.Enabled = true;
                }
                else
                {
                    dblclick.Enabled = false;

                    var dlg = new FormSettings(this);
                    // On OK the change becomes an undo step; on cancel every setting is copied
                    // back from the dialog's RegionBackup and the region is re-evaluated, because
                    // the dialog may have changed the live region while it was open.
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        CreateHistoryStep("Control's Settings");
                    }
                    else
                    {
                        SelectedItemName = dlg.RegionBackup.SelectedItemName;
                        InputColumn = dlg.RegionBackup.InputColumn;
                        Output = dlg.RegionBackup.Output;
                        OutputColumn = dlg.RegionBackup.OutputColumn;
                        CheckedIndices = dlg.RegionBackup.CheckedIndices;
                        Layout = dlg.RegionBackup.Layout;
                        DefaultSplit = dlg.RegionBackup.DefaultSplit;
                        SplitEvery = dlg.RegionBackup.SplitEvery;
                        TextFont = dlg.RegionBackup.TextFont;
                        CheckedMarks = dlg.RegionBackup.CheckedMarks;

                        NumDecimalPlaces = dlg.RegionBackup.NumDecimalPlaces;
                        NumExponentialThreshold = dlg.RegionBackup.NumExponentialThreshold;
                        NumFractions = dlg.RegionBackup.NumFractions;
                        NumOptimization = dlg.RegionBackup.NumOptimization;
                        NumOverrideDP = dlg.RegionBackup.NumOverrideDP;
                        NumSignificantFigures = dlg.RegionBackup.NumSignificantFigures;
                        NumTrailingZeros = dlg.RegionBackup.NumTrailingZeros;

                        CallEvaluation();
                    }
                }
            }

            base.OnMouseDown(e);
        }

        /// <summary>
        /// Load the contents from the XML file.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="parsingContext"></param>
        public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
            // Every attribute read here except markType must be present and parsable; int.Parse,
            // bool.Parse and Enum.Parse throw on a missing or malformed value.
            SelectedItemName = reader.GetAttribute("input");
            Layout = (Orientation) Enum.Parse(typeof(Orientation), reader.GetAttribute("layout"));
            DefaultSplit = int.Parse(reader.GetAttribute("split"));
            InputColumn = int.Parse(reader.GetAttribute("inputColumn"));
            Output = (OutputChoiches)Enum.Parse(typeof(OutputChoiches), reader.GetAttribute("output"));
            OutputColumn = int.Parse(reader.GetAttribute("outputColumn"));
            var fc = new FontConverter();
            TextFont = (Font) fc.ConvertFromInvariantString(reader.GetAttribute("font"));

            NumOptimization = (OptimizationType)Enum.Parse(typeof(OptimizationType), reader.GetAttribute("optimization"));
            NumDecimalPlaces = int.Parse(reader.GetAttribute("decimalPlaces"));
            NumExponentialThreshold = int.Parse(reader.GetAttribute("exponentialThreshold"));
            NumSignificantFigures = int.Parse(reader.GetAttribute("significantFigures"));
            NumFractions = (FractionsType)Enum.Parse(typeof(FractionsType), reader.GetAttribute("fractions"));
            NumTrailingZeros = bool.Parse(reader.GetAttribute("trailingZeros"));
            NumOverrideDP = bool.Parse(reader.GetAttribute("overrideDP"));


            // markType is optional, so when it is absent CheckedMarks keeps its current value.
            if (reader.GetAttribute("markType") != null)
                CheckedMarks = (CheckBoxListCanvas.MarkType) Enum.Parse(typeof(CheckBoxListCanvas.MarkType), reader.GetAttribute("markType"));
                        
            ListValues = new List<Term[]>();
            int index = 1;
            // Reads li elements in document order until the closing ul. index counts each li from
            // 1, so a checked third li adds 3 to CheckedIndices.
            while (reader.Read())
            {
                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "li"))
                {
                    if (bool.Parse(reader.GetAttribute("checked")))
                    {
                        CheckedIndices.Add(index);
                    }
                    // ReadElementContentAsString also moves the reader past the li element, which
                    // is why index is advanced right after it.
                    var val = reader.ReadElementContentAsString();
                    ListValues.Add(TermsConverter.ToTerms(val));
                    index++;
                }
                else if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "ul"))
                {
                    //End elements of list
                    break;
                }
            }
            // Until the next evaluation rebuilds it from the store, the list of choices holds only
            // the saved name, so the selection can still be shown.
            AvailableItems = new List<string>();
            AvailableItems.Add(SelectedItemName);
            // SplitEvery is not saved; it is derived here. DefaultSplit 0 puts every item in one
            // line, otherwise it is capped by the item count: a split of 4 over 10 items gives 4,
            // and over 3 items gives 3.
            SplitEvery = DefaultSplit == 0 ? ListValues.Count : Math.Min(DefaultSplit, ListValues.Count);
            
            // Cell sizes are measured after the values, split and font are loaded, because all
            // three affect them.
            canv.CalculateCellsSizes();

            base.FromXml(reader, parsingContext);
        }

        /// <summary>
        /// Write the contents into the file with the given format.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="parsingContext"></param>
        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
            // Attributes are written before the ul child element, as XML writers need attributes
            // before any content; their names must stay in step with FromXml.
            writer.WriteAttributeString("input", SelectedItemName);
            writer.WriteAttributeString("inputColumn", InputColumn.ToString());
            writer.WriteAttributeString("output", Output.ToString());
            writer.WriteAttributeString("outputColumn", OutputColumn.ToString());
            var fc = new FontConverter();
            writer.WriteAttributeString("font", fc.ConvertToInvariantString(TextFont));
            writer.WriteAttributeString("layout", Layout.ToString());
            writer.WriteAttributeString("split", DefaultSplit.ToString());
            writer.WriteAttributeString("markType", CheckedMarks.ToString());

            writer.WriteAttributeString("optimization", NumOptimization.ToString());
            writer.WriteAttributeString("decimalPlaces", NumDecimalPlaces.ToString());
            writer.WriteAttributeString("exponentialThreshold", NumExponentialThreshold.ToString());
            writer.WriteAttributeString("significantFigures", NumSignificantFigures.ToString());
            writer.WriteAttributeString("fractions", NumFractions.ToString());
            writer.WriteAttributeString("trailingZeros", NumTrailingZeros.ToString());
            writer.WriteAttributeString("overrideDP", NumOverrideDP.ToString());

            writer.WriteStartElement("ul");

            for (int i = 0; i < ListValues.Count; i++)
            {
                writer.WriteStartElement("li");
                // Written in lower case as "true" or "false", the form FromXml reads back with
                // bool.Parse.
                writer.WriteAttributeString("checked", CheckedIndices.Contains(i + 1).ToString().ToLowerInvariant());
                // Each value is stored as its text form and turned back into terms by
                // TermsConverter.ToTerms on load.
                writer.WriteValue(TermsConverter.ToString(ListValues[i]));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            
            base.ToXml(writer, parsingContext);
        }

        /// <summary>
        /// Rebuilds ListValues from one column of the evaluated matrix entry, formatting numbers
        /// with this region's number settings.
        /// </summary>
        public void SetData(Entry entry, Store store)
        {
            // The evaluated matrix is in postfix form: its elements, then the row count, the
            // column count and the mat function as the last term.
            var op1 = Decision.SymbolicCalculation(entry, store).ToTerms();
            // Check if input is a sys type, because in let block default types will be sys, message: not assign to correct type
            if (op1[op1.Length - 1].Text == Functions.Sys) { op1[op1.Length - 1].Text = Functions.Mat; }
            
            var rows = int.Parse(op1[op1.Length - 3].Text);
            var cols = int.Parse(op1[op1.Length - 2].Text);
            int originalCount = ListValues.Count;

            // InputColumn 2 on a 3×2 matrix gives currentColumn 1, so the loop below reads
            // operands 1, 3 and 5.
            int currentColumn = InputColumn <= cols ? InputColumn - 1 : 0; //Column index is zero-based but input column is 1 based

            //clear data
            ListValues.Clear();

            // Splits the elements into separate operand term arrays, dropping the final function
            // term.
            var operands = SMath.Manager.Expression.Split(op1, op1.Length - 1);
            var optim = store.Optimization;
            // The store's optimization mode is switched to numeric for the loop and restored
            // afterwards so the change stays local to this method.
            store.Optimization = OptimizationType.Numeric;
            for (int i = currentColumn; i < rows * cols; i += cols)
            {
                // A single term starting with a quote followed by S: has those three leading
                // characters and its last character cut off, so "S:abc" becomes abc; an empty
                // result is stored as "#" so the item still shows a placeholder.
                if ((operands[i].Length == 1) && (operands[i][0].Text.StartsWith("\"S:")))
                {
                    try
                    {
                        var val = operands[i][0].Text.Substring(3, operands[i][0].Text.Length - 4);
                        if (val == string.Empty) //added default, as a simple keyhit will reset the option backcolor...
                            val = "#";
                        ListValues.Add(TermsConverter.ToTerms(val));
                    }
                    catch
                    {
                        // Text that cannot be turned into terms is kept as a "#" placeholder, so
                        // the list keeps one entry per matrix row.
                        ListValues.Add(new Term[] { new Term("#", TermType.Variable) });
                    }
                }
                else if (NumOptimization == OptimizationType.Numeric)
                {
                    try
                    {
                        //These have to be reset every time to maintain the effect of the options
                        var dp = NumOverrideDP && NumSignificantFigures > 0 ? 15 : NumDecimalPlaces;
                        var trailingZeros = ((!NumOverrideDP) || NumSignificantFigures <= 0) && NumTrailingZeros;

                        var val = SMath.Math.Numeric.Expression.Calculate(operands[i], store);
                        //Significant figures need to be calculated prior to displaying terms
                        if (NumSignificantFigures > 0)
                        {
                            double d = val.obj.ToDouble();
                            // Zero is skipped because its logarithm is undefined.
                            if (d != 0)
                            {
                                MItem units = val.obj.Units;
                                // scale is the power of ten just above the magnitude: for 1234.5,
                                // log10 is 3.09, floor 3, plus 1 gives 10000. Rounding 0.12345 to
                                // 2 figures gives 0.12, times 10000 is 1200.
                                var scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
                                d = scale * Math.Round((d / scale), NumSignificantFigures);
                                // The rounded number replaces the value, and the units saved
                                // beforehand are put back onto it.
                                val.obj = new TFraction(d);
                                val.obj.Units = units;
                            }
                        }

                        ListValues.Add(val.obj.ToTerms(dp, NumExponentialThreshold, NumFractions, trailingZeros)); 
                    }
                    catch
                    {
                        // A cell that cannot be calculated numerically is listed as it stands, as
                        // are all cells when NumOptimization is not numeric.
                        ListValues.Add(operands[i]);
                    }
                }
                else
                {
                    ListValues.Add(operands[i]);
                }
            }
            store.Optimization = optim;
            // Ticks are kept only while the item count is unchanged; a longer or shorter list
            // clears them and recomputes SplitEvery, with the same rule as FromXml.
            if (originalCount != ListValues.Count)
            {
                CheckedIndices.Clear();
                SplitEvery = DefaultSplit == 0 ? ListValues.Count : Math.Min(DefaultSplit, ListValues.Count);
            }
        }

        /// <summary>
        /// Sizes must be recalculated before PrePainter lays the region out, and Invalidate then
        /// repaints it.
        /// </summary>
        public void UpdateSize()
        {
            canv.CalculateCellsSizes();
            PrePainter();
            Invalidate();
        }

        /// <summary>
        ///  Call evaluate method based on the evaluable and autorecalc variables.
        /// </summary>
        public void CallEvaluation()
        {
            // With auto recalculation off, or with the region excluded from evaluation, a change
            // only repaints.
            if (Evaluable && GlobalProfile.IsAutoReCalc)
            {
                RequestEvaluation(true);
            }
            else
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Helper function to get store definition for Input and List expression.
        /// </summary>
        /// <param name="store">Referenced store</param>
        /// <param name="varName">Variable name</param>
        /// <param name="isFunction">Is it a function or variable</param>
        /// <param name="defaultValue">Default value in case if wanted definition is not presented in store</param>
        /// <returns>Definition</returns>
        private Definition GetDefinitionByName(Store store, string varName, bool isFunction, Term[] defaultValue)
        {
            // Scans from the newest store entry back, so the latest definition of a name wins; a
            // name matching on name but not on function-or-variable kind is skipped.
            var ret = new Definition("", defaultValue, _nullEntry);
            for (int i = store.Count - 1; i >= 0; i--)
            {
                if (store[i].IsFunction == isFunction && store[i].Name == varName)
                {
                    ret = store[i];
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Updates the list control on the current structure of store
        /// </summary>
        /// <param name="options">Possible list choices</param>
        /// <param name="store">Referenced store</param>
        private void UpdateFromList(List<string> options, Store store)
        {
            //Set selected item
            if (!string.IsNullOrEmpty(SelectedItemName))
            {
                // Only names that GetPossibleItemsList found as matrices are loaded; a selection
                // no longer in the store or not a matrix empties the canvas.
                if (options.Contains(SelectedItemName))
                {
                    var def = GetDefinitionByName(store, SelectedItemName, false, new Term[0]).Result;

                    SetData(def, store);
                }
                else
                {
                    canv.CleanData();
                }
            }
            else
            {
                canv.CleanData();
            }
        }

        /// <summary>
        /// Creates the list of possible store items
        /// </summary>
        /// <param name="store">Store that contains terms</param>
        private void GetPossibleItemsList(Store store)
        {
            // Walks the store from newest to oldest and judges each name only by its latest
            // definition; addedStrings holds names already judged, so a name now holding a scalar
            // is left out even if an older definition was a matrix.
            AvailableItems = new List<string>();
            var addedStrings = new List<string>();
            var i = store.Count - 1;
            for (; i > -1; --i)
            {
                // Entries without a result, or with an empty one, are not marked as judged, so an
                // older definition of that name can still qualify.
                if (store[i].Result != null)
                {
                    if (store[i].Result.Items.Length > 0 && !addedStrings.Contains(store[i].Name))
                    {
                        // Only results whose top term is the mat or sys function count as
                        // matrices.
                        if (store[i].Result.Type == TermType.Function && (store[i].Result.Text == Functions.Mat || store[i].Result.Text == Functions.Sys))
                        {
                            AvailableItems.Add(store[i].Name);
                        }

                        addedStrings.Add(store[i].Name);
                    }
                }
            }
        }

        /// <summary>
        /// The frame caption shows the description when it is displayed and non-empty, otherwise
        /// the variable name.
        /// </summary>
        public void UpdateLayout()
        {
            if (ShowDescription && !string.IsNullOrEmpty(DescriptionText))
                gb.Text = DescriptionText;
            else gb.Text = Terms[0].Text;
        }

        /// <summary>
        /// Fill the control and give the render client a chance to display its own control's content. 
        /// </summary>
        /// <param name="control">A place to fill.</param>
        /// <param name="showOrdinal">Indicates whether the client display the region's  ordinal label.</param>
        /// <returns>True if the client draws itself result, false if the client only wants to insert something to the region, instead of screening it.</returns>
        public bool CreateControlContent(Control control, ref bool showOrdinal)
        {
            // Builds real check boxes in a table for a viewer when the region is evaluable and
            // error-free; otherwise it shrinks the host control and adds nothing.
            if (Evaluable && string.IsNullOrEmpty(ErrorText))
            {
                var table = new TableLayoutPanel();
                if (Layout == Orientation.Horizontal)
                {
                    // Horizontal layout fills rows of SplitEvery items: 10 items with SplitEvery 4
                    // give 4 columns and 3 rows. Vertical layout swaps rows and columns.
                    table.ColumnCount = SplitEvery;
                    table.RowCount = (int)Math.Ceiling((double)ListValues.Count / SplitEvery);
                }
                else
                {
                    table.RowCount = SplitEvery;
                    table.ColumnCount = (int)Math.Ceiling((double)ListValues.Count / SplitEvery);
                }

                for (int i = 0; i < ListValues.Count; i++)
                {
                    int row;
                    int col;
                    //Set the layout
                    if (Layout == Orientation.Horizontal)
                    {
                        // Item i = 5 with SplitEvery 4 lands in row 1, column 1 when horizontal,
                        // and in column 1, row 1 when vertical.
                        row = i / SplitEvery;
                        col = i % SplitEvery;
                    }
                    else
                    {
                        col = i / SplitEvery;
                        row = i % SplitEvery;
                    }

                    var cb = new System.Windows.Forms.CheckBox();

                    // A single quoted string is shown as plain text with its first and last
                    // characters removed.
                    if (ListValues[i].Length == 1 && ListValues[i][0].Text.StartsWith("\""))
                    {
                        cb.Text = ListValues[i][0].Text.Substring(1, ListValues[i][0].Text.Length - 2);
                    }
                    else
                    {
                        //Check if a region is able to handle the value of terms
                        var region = new MathRegion(SessionProfile);
                        region.Font = cb.Font;
                        region.BackColor = Color.Transparent;
                        region.TextColor = cb.ForeColor;

                        try
                        {
                            region.Terms = ListValues[i];
                            region.PrePainter();
                        }
                        catch
                        {
                            region.Terms = new[] {new Term("#", TermType.Variable)};
                            region.ErrorTerm = 0;
                            region.PrePainter();
                        }

                        cb.Image = region.DrawToBitmap(Control.DefaultBackColor, false);

                        //Correction for underscored variable names
                        cb.Height = cb.Height + 4;

                        region.Dispose();
                    }                    
                    
                    cb.AutoSize = true;
                    cb.Anchor = AnchorStyles.Left;
                    cb.Padding = new Padding(5, 5, 5, 5);
                    cb.Checked = CheckedIndices.Contains(i + 1);
                    // The tag holds the one-based position that the handler adds to or removes
                    // from CheckedIndices.
                    cb.Tag = i + 1;
                    
                    // Each tick or untick updates CheckedIndices directly and asks for a new
                    // evaluation so the output variable follows the viewer's choices.
                    cb.CheckedChanged += (sender, e) =>
                    {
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

                    table.Controls.Add(cb, col, row); 
                }

                table.AutoSize = true;
                table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                table.Padding = new Padding(10, 16, 10, 10);
                table.Anchor = AnchorStyles.Top;
                table.BackColor = Color.Transparent;

                gb.Text = Terms[0].Text;
                gb.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                gb.Dock = DockStyle.Fill;

                gb.Controls.Add(table);
                control.Controls.Add(gb);
                // The host takes the table's height and at least its width.
                control.Height = table.Height;
                control.Width = Math.Max(table.Width, control.Width);
                // Centres the table inside the host: a 300-pixel host with a 200-pixel table gives
                // a left offset of 50.
                control.Controls[0].Controls[0].Left = (control.Width - table.Width) / 2;

                return true;  
            }

            // Without visible content the host is collapsed to zero size and its height reduced by
            // a further 5; true is still returned, so nothing else is drawn for this region.
            control.Size = new Size(0, 0);
            control.Height -= 5;
            return true;
        }
    }
}
