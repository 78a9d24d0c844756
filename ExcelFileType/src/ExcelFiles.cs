/*
 * Converts spreadsheet workbooks (.xls and .xlsx, read and written through NPOI) to and from the
 * host worksheet's regions. On open, a dialog picks one sheet and the import options. Each numeric
 * or formula cell then becomes a math region defining a variable named after its cell address, and
 * string cells become text, descriptions, units or the document title; regions are laid out row by
 * row on the host grid. On save, visible regions are walked in order into one new sheet: text as
 * one cell, math as a name cell and a value cell, anything else as a PNG picture. Initialize must
 * run first, since it fills the arrays the host reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO;

using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.XSSF.Util;

using SMath.Control;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace ExcelFileType
{
    /// <summary>
    /// One instance handles both directions. The four option fields keep their values between
    /// opens, so each dialog starts from the previous choices.
    /// </summary>
    public class ExcelFiles : IPluginOpenFileTypes, IPluginSaveFileTypes, IPluginHandleFileTypes, IPlugin, IDisposable
    {
        /// <summary>
        /// Both arrays stay null until IPlugin.Initialize assigns them, and the property getters
        /// below return them unchanged.
        /// </summary>
        private AssemblyInfo[] dependences;
        private FileType[] fileTypesHandled;

        /// <summary>
        /// Defaults for the import dialog. After each confirmed dialog they are overwritten with
        /// the user's choices; a cancelled dialog leaves them as they were.
        /// </summary>
        private bool tryToDefineUnits = false;
        private bool tryToDefineVariablesDescription = false;
        private bool moveEquationsToCollapsedArea = true;
        private bool useFirstStringAsDocTitle = true;

        /// <summary>
        /// Builds a sheet address from a zero-based row and column: the column gives one or two
        /// letters and the row is shifted to one-based.
        /// </summary>
        private string IndexToAdress(int row, int col)
        {
            string[] letters = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
            string column = string.Empty;
            // Columns from 26 upward get a leading letter from col / 26 - 1. Column 27 gives 27 /
            // 26 - 1 = 0, which is "A", then 27 % 26 = 1, which is "B"; with row 0 that makes
            // "AB1". Column 25 stays a single "Z".
            if (col / 26 > 0)
                column += letters[col / 26 - 1];
            column += letters[col % 26];
            return column + Convert.ToString(row + 1);
        }

        #region IPluginOpenFileTypes Members

        /// <summary>
        /// The extension alone selects the NPOI workbook class, and the comparison is exact and
        /// case-sensitive. Any other extension returns false without reading the stream.
        /// </summary>
        bool IPluginOpenFileTypes.OpenFileType(Stream stream, List<RegionBase> controls, FileContext context)
        {
            if (context.Extension == ".xls")
            {
                IWorkbook book = new HSSFWorkbook(stream);
                return LoadFile(book, controls, context);
            }
            if (context.Extension == ".xlsx")
            {
                IWorkbook book = new XSSFWorkbook(stream);
                return LoadFile(book, controls, context);
            }
            return false;
        }

        /// <summary>
        /// Shows the options dialog, then turns one sheet into regions that are appended to
        /// controls. It returns false only when the dialog is cancelled, and in that case controls
        /// is untouched.
        /// </summary>
        private bool LoadFile(IWorkbook book, List<RegionBase> controls, FileContext context)
        {
            Options opt = new Options();
            // Sheet names are added in workbook order, so the combo box index equals the sheet
            // index later passed to GetSheetAt. The workbook's active sheet is preselected.
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                opt.cbWorksheets.Items.Add(book.GetSheetName(i));
                if (book.ActiveSheetIndex == i)
                    opt.cbWorksheets.SelectedIndex = opt.cbWorksheets.Items.Count - 1;
            }
            opt.cbUnits.Checked = tryToDefineUnits;
            opt.cbDescriptions.Checked = tryToDefineVariablesDescription;
            opt.cbCollapsedArea.Checked = moveEquationsToCollapsedArea;
            opt.cbWorksheetTitle.Checked = useFirstStringAsDocTitle;
            if (opt.ShowDialog() == DialogResult.Cancel) { opt.Dispose(); return false; }
            tryToDefineUnits = opt.cbUnits.Checked;
            tryToDefineVariablesDescription = opt.cbDescriptions.Checked;
            moveEquationsToCollapsedArea = opt.cbCollapsedArea.Checked;
            useFirstStringAsDocTitle = opt.cbWorksheetTitle.Checked;

            // The selected index must be read before the dialog is disposed on the next line.
            ISheet Sheet = book.GetSheetAt(opt.cbWorksheets.SelectedIndex);
            opt.Dispose();

            // Records, for each cell position, the region that shows that cell's value. A string
            // found in the next cell to the right can then be attached to that region as units.
            // Rows are indexed by absolute row number, hence LastRowNum + 1 rows.
            MathRegion[,] matrixRegions = new MathRegion[Sheet.LastRowNum + 1, 255];
            // Maps the address of each cell whose definition received units to the unit's plain
            // magnitude as text. Later formulas divide references to that cell by this value.
            Dictionary<string, string> unitsRegionsNames = new Dictionary<string, string>();

            // X is the horizontal cursor inside a row and is reset to X_INIT after every row; Y is
            // the top of the current row.
            const int X_INIT = 9;
            int X = X_INIT;
            int Y = 9;

            AreaRegion area;
            // Adds the collapsed area's opening marker at the top. Its closing marker is added
            // after the row loop, once all definitions are stacked.
            if (moveEquationsToCollapsedArea)
            {
                area = new AreaRegion();
                area.Top = true;
                area.Collapsed = true;
                area.Size = new Size(150, GlobalParams.ScreenFactorAccept(17));
                area.Location = new Point(X, Y);
                area.Label = "Equations";
                controls.Add(area);
            }

            List<RegionBase> postCtrls;
            // With the collapsed area, grid regions are buffered in postCtrls so they can all be
            // pushed below the area once its height is known. Without it they go straight into
            // controls.
            if (moveEquationsToCollapsedArea)
                postCtrls = new List<RegionBase>();
            else
                postCtrls = controls;

            // Next vertical slot for a definition stacked inside the collapsed area.
            int Y0 = 25;

            for (int indexRow = Sheet.FirstRowNum; indexRow <= Sheet.LastRowNum; indexRow++)
            {
                // yInc is the height of this row: at least 25, and raised to the tallest region
                // placed in it. cell_Descript holds a string cell still waiting to become a
                // description or text. regs counts regions placed in the row, and regs == 1 is
                // passed as the force flag.
                int yInc = 25;
                ICell cell_Descript = null;
                int regs = 0;

                IRow row = Sheet.GetRow(indexRow);
                // Rows absent from the sheet are skipped without advancing Y, so they take no
                // vertical space.
                if (row == null) continue;
                // NPOI's LastCellNum is one past the last cell, so the final pass finds no cell
                // and continues.
                for (int indexColumn = row.FirstCellNum; indexColumn <= row.LastCellNum; indexColumn++)
                {
                    // FirstCellNum can be negative for a row without cells, so negative indices
                    // are skipped.
                    if (indexColumn < 0) continue;
                    string indexAdress = IndexToAdress(indexRow, indexColumn);

                    ICell cell = row.GetCell(indexColumn);
                    if (cell == null) continue;

                    if (cell.CellType == CellType.String)
                    {
                        // When unit detection is on, a string directly right of a cell that
                        // already produced a region is read as that region's units rather than as
                        // text.
                        if (tryToDefineUnits && indexRow >= 0 && indexColumn > 0 && matrixRegions[indexRow, indexColumn - 1] != null)
                        {
                            // The unit text is normalised before parsing: spaces are removed, "**"
                            // becomes "^" and "barg" becomes "bar".
                            string stringReplaced = cell.StringCellValue;
                            stringReplaced = stringReplaced.Replace(" ", "");
                            stringReplaced = stringReplaced.Replace("**", "^");
                            stringReplaced = stringReplaced.Replace("barg", "bar");
                            Term[] terms = Converter.ToTerms(stringReplaced);
                            for (int i = 0; i < terms.Length; i++)
                            {
                                // Symbol terms that do not start like a number are looked up as
                                // units, with an apostrophe prefix. On a match the term takes the
                                // unit's text; unknown names stay as they are. For "kg/m^3", "kg"
                                // and "m" are looked up and "3" is skipped.
                                if (terms[i].Type == TermType.Symbol && !char.IsDigit(terms[i].Text[0]) && terms[i].Text[0] != '.' && terms[i].Text[0] != ',')
                                {
                                    UnitDefinition unitDef;
                                    if (UnitDefinition.TryGetCurrentUnit("'" + terms[i].Text, out unitDef))
                                        terms[i].Text = unitDef.Text;
                                }
                            }

                            // Grid-snapped heights before and after the change give how far the
                            // region grew, which is used below to move later regions.
                            Size sizeBefore = matrixRegions[indexRow, indexColumn - 1].Size;
                            int heightBefore = GlobalParams.Grider(sizeBefore.Height);
                            // Region terms are in postfix order with the operator last. A trailing
                            // "=" marks an evaluation region, so the unit terms are stored in
                            // Units and appended after the existing terms, followed by an "@"
                            // operator. The new array is sized exactly: old terms + unit terms +
                            // 1.
                            if (matrixRegions[indexRow, indexColumn - 1].Terms[matrixRegions[indexRow, indexColumn - 1].Terms.Length - 1] == new Term("=", TermType.Operator, 2))
                            {
                                matrixRegions[indexRow, indexColumn - 1].Units = terms;
                                Term[] termstmp = new Term[matrixRegions[indexRow, indexColumn - 1].Terms.Length + terms.Length + 1];
                                int indexterm = 0;
                                for (int i = 0; i < matrixRegions[indexRow, indexColumn - 1].Terms.Length; i++)
                                {
                                    termstmp[indexterm] = new Term(matrixRegions[indexRow, indexColumn - 1].Terms[i]);
                                    indexterm++;
                                }
                                for (int i = 0; i < terms.Length; i++)
                                {
                                    termstmp[indexterm] = new Term(terms[i]);
                                    indexterm++;
                                }
                                termstmp[indexterm++] = new Term("@", TermType.Operator, 2);
                                matrixRegions[indexRow, indexColumn - 1].Terms = termstmp;
                            }
                            else if (matrixRegions[indexRow, indexColumn - 1].Terms[matrixRegions[indexRow, indexColumn - 1].Terms.Length - 1] == new Term(":", TermType.Operator, 2))
                            {
                                // A trailing ":" marks a definition. The ":" is dropped, the unit
                                // terms follow the value, then "*" and ":" are appended, so "B2 5
                                // :" with unit mm becomes "B2 5 mm * :", that is B2:5*mm. The size
                                // is old + units + 1 because one operator is removed and two are
                                // added.
                                Term[] termstmp = new Term[matrixRegions[indexRow, indexColumn - 1].Terms.Length + terms.Length + 1];
                                int indexterm = 0;
                                for (int i = 0; i < matrixRegions[indexRow, indexColumn - 1].Terms.Length - 1; i++)
                                {
                                    termstmp[indexterm] = new Term(matrixRegions[indexRow, indexColumn - 1].Terms[i]);
                                    indexterm++;
                                }
                                for (int i = 0; i < terms.Length; i++)
                                {
                                    termstmp[indexterm] = new Term(terms[i]);
                                    indexterm++;
                                }

                                termstmp[indexterm++] = new Term("*", TermType.Operator, 2);
                                termstmp[indexterm++] = new Term(":", TermType.Operator, 2);
                                matrixRegions[indexRow, indexColumn - 1].Terms = termstmp;
                                Store store = new Store();
                                // Evaluates the unit expression alone and replaces its units with
                                // one, leaving its plain magnitude. The result is wrapped in
                                // parentheses when it has more than one term, so that dividing by
                                // it later keeps the right precedence.
                                TNumber n = Decision.NumericCalculation(terms, ref store);
                                n.obj.Units = SMath.Math.Symbolic.Constants.One;
                                string num = n.obj.ToString();
                                if (n.obj.ToTerms().Length > 1)
                                    num = "(" + num + ")";
                                // Dictionary.Add throws on a repeated key; a cell position is
                                // visited only once per load.
                                unitsRegionsNames.Add(IndexToAdress(indexRow, indexColumn - 1), num);
                            }
                            // After the region is re-measured, every region added to postCtrls
                            // after it moves down by the grid-snapped growth. This keeps later
                            // rows of the layout from overlapping it.
                            matrixRegions[indexRow, indexColumn - 1].PrePainter();
                            Size sizeAfter = matrixRegions[indexRow, indexColumn - 1].Size;
                            int heightAfter = GlobalParams.Grider(sizeAfter.Height);
                            int i1 = postCtrls.IndexOf(matrixRegions[indexRow, indexColumn - 1]) + 1;
                            for (int i = i1; i < postCtrls.Count; i++)
                                postCtrls[i].Location = new Point(postCtrls[i].Location.X, postCtrls[i].Location.Y + heightAfter - heightBefore);

                            // The current row grows by the same amount, so the next row starts
                            // below the taller region.
                            yInc += heightAfter - heightBefore;
                        }
                        else
                        {
                            // The first string cell becomes the document title. Because the "ENG"
                            // key exists afterwards, later strings are not used.
                            if (useFirstStringAsDocTitle && !context.MetaData.ContainsKey("ENG"))
                            {
                                WorksheetInfo info = new WorksheetInfo("ENG");
                                info.Title = cell.StringCellValue;
                                context.MetaData.Add("ENG", info);
                            }
                            cell_Descript = cell;
                            // Depending on the description option and the force flag, the string
                            // becomes text now or stays pending for the next math region in this
                            // row.
                            HandleDescription(null, postCtrls, ref cell_Descript, ref X, Y, ref yInc, regs == 1);
                            regs++;
                        }
                    }
                    else if (cell.CellType == CellType.Numeric || cell.CellType == CellType.Formula)
                    {
                        MathRegion math = new MathRegion();
                        bool isFormula = cell.CellType == CellType.Formula;
                        if (isFormula)
                        {
                            // Rewrites spreadsheet syntax into host syntax. Known function names
                            // are lower-cased, PI() becomes π, and RADIANS( becomes 'deg*( so its
                            // argument is multiplied by the degree unit. "$" markers are stripped,
                            // so A$1 reads as A1.
                            string formula = cell.CellFormula;
                            formula = formula.Replace("PI()", "π");
                            formula = formula.Replace("SIN(", "sin(");
                            formula = formula.Replace("COS(", "cos(");
                            formula = formula.Replace("SQRT(", "sqrt(");
                            formula = formula.Replace("SUM(", "sum(");
                            formula = formula.Replace("ROUND(", "round(");
                            formula = formula.Replace("RADIANS(", "'deg*(");
                            formula = formula.Replace("$", "");
                            // Expands a range within one column into a matrix call. "A1:A3"
                            // becomes the Functions.Mat name followed by "(A1;A2;A3;1;3)", using
                            // the host argument separator in place of ";".
                            formula = new Regex(@"(?<startLetters>[A-Z]+)(?<startDigits>[0-9]+)\:(?<endLetters>[A-Z]+)(?<endDigits>[0-9]+)").Replace(formula,
                                m =>
                                {
                                    string startL = m.Groups["startLetters"].Value;
                                    string endL = m.Groups["endLetters"].Value;
                                    int startD = Convert.ToInt32(m.Groups["startDigits"].Value);
                                    int endD = Convert.ToInt32(m.Groups["endDigits"].Value);
                                    string ret = string.Empty;
                                    int count = 0;
                                    if (startL == endL)
                                    {
                                        for (int i = startD; i <= endD; i++)
                                        {
                                            if (i > startD)
                                                ret += GlobalParams.ArgumentsSeparator;
                                            ret += startL + i;
                                            count++;
                                        }
                                    }
                                    return Functions.Mat + "(" + ret + GlobalParams.ArgumentsSeparator + "1" + GlobalParams.ArgumentsSeparator + count + ")";
                                });
                            // Each whole-word reference to a cell that received units by
                            // definition is divided by that unit's magnitude. If the stored value
                            // for B2 is 0.001, "B2*2" becomes "B2/0.001*2", while "B20" and "AB2"
                            // stay as they are. A value of "1" is skipped because dividing by one
                            // changes nothing. Only cells already processed (earlier rows, or
                            // further left in this row) are in the dictionary.
                            foreach (KeyValuePair<string, string> pair in unitsRegionsNames)
                            {
                                if (pair.Value != "1")
                                {
                                    Regex rx = new Regex(@"\b" + pair.Key + @"\b");
                                    formula = rx.Replace(formula, m => pair.Key + "/" + pair.Value);
                                }
                            }
                            // The definition is named after its own cell, for example "C3:A1+B2".
                            formula = indexAdress + ":" + formula;
                            math.OnCommandSend(Converter.ToTerms(formula));
                        }
                        else
                        {
                            // Both ',' and '.' are replaced with the host decimal symbol, so the
                            // number parses whatever culture ToString used. A cell A1 holding 2.5
                            // gives "A1:2.5" when that symbol is '.'.
                            string num = indexAdress + ":" + cell.NumericCellValue.ToString().Replace(',', GlobalParams.DecimalSymbol).Replace('.', GlobalParams.DecimalSymbol);
                            math.OnCommandSend(Converter.ToTerms(num));
                        }
                        // Copies border, font and colours from the cell style to the new region
                        // before its size is read below.
                        SetPropertiesToRegion(cell, math);

                        // A formula cell yields two regions: the definition math and an evaluation
                        // region mathP showing "address=#". matrixRegions records mathP, so a unit
                        // string to the right attaches to the evaluation.
                        if (isFormula)
                        {
                            MathRegion mathP = new MathRegion();
                            HandleDescription(mathP, postCtrls, ref cell_Descript, ref X, Y, ref yInc, regs == 1);
                            if (moveEquationsToCollapsedArea)
                            {
                                // Definitions are stacked one under another inside the collapsed
                                // area, one grid step from the left edge, and Y0 advances by each
                                // snapped height.
                                math.Location = new Point(GlobalParams.CanvasGridSize, Y0);
                                Y0 += GlobalParams.Grider(math.Size.Height);
                            }
                            else
                            {
                                // Without the collapsed area, the definition sits on the grid just
                                // left of its evaluation, and X moves past it by its width plus
                                // 27.
                                math.Location = new Point(X, Y);
                                X += GlobalParams.Grider(math.Size.Width) + 27;
                                yInc = GlobalParams.Grider(Math.Max(yInc, math.Size.Height));
                            }
                            // The definition goes straight into controls rather than postCtrls, so
                            // the final downward shift does not move it.
                            controls.Add(math);
                            mathP.OnCommandSend(Converter.ToTerms(indexAdress + "=#"));
                            mathP.Optimization = OptimizationType.Text;
                            SetPropertiesToRegion(cell, mathP);
                            mathP.Location = new Point(X, Y);
                            postCtrls.Add(mathP);
                            regs++;
                            matrixRegions[indexRow, indexColumn] = mathP;
                            // After an evaluation region X advances by its width plus 81; numeric
                            // and text regions use 36.
                            X += GlobalParams.Grider(mathP.Size.Width) + 81;
                            yInc = GlobalParams.Grider(Math.Max(yInc, mathP.Size.Height));
                        }
                        else
                        {
                            // A numeric cell yields a single region that shows and defines the
                            // value, and it receives any pending description.
                            HandleDescription(math, postCtrls, ref cell_Descript, ref X, Y, ref yInc, regs == 1);
                            math.Location = new Point(X, Y);
                            postCtrls.Add(math);
                            regs++;
                            matrixRegions[indexRow, indexColumn] = math;
                            X += GlobalParams.Grider(math.Size.Width) + 36;
                            yInc = GlobalParams.Grider(Math.Max(yInc, math.Size.Height));
                        }
                    }
                }
                // At the end of each row, any string still pending is flushed as a text region
                // with force set, so it is not dropped.
                HandleDescription(null, postCtrls, ref cell_Descript, ref X, Y, ref yInc, true);
                // The next row starts below the tallest region of this one, and X returns to the
                // left margin.
                Y += yInc;
                X = X_INIT;
            }

            if (moveEquationsToCollapsedArea)
            {
                // The closing marker is placed under the last stacked definition; X is back at
                // X_INIT here. Every buffered grid region is then moved down by Y0 plus two grid
                // steps, so the grid content starts below the area.
                AreaRegion area2 = new AreaRegion();
                area2.Size = new Size(150, GlobalParams.ScreenFactorAccept(17));
                area2.Location = new Point(X, Y0);
                controls.Add(area2);
                Y0 += 2 * GlobalParams.CanvasGridSize;
                for (int i = 0; i < postCtrls.Count; i++)
                {
                    postCtrls[i].Location = new Point(postCtrls[i].Location.X, postCtrls[i].Location.Y + Y0);
                    controls.Add(postCtrls[i]);
                }
            }
            // Controls were appended out of vertical order (definitions, markers, then grid
            // regions), so they are sorted with the regions' own ordering before returning.
            controls.Sort();
            return true;
        }

        /// <summary>
        /// Consumes a pending string cell. With a math region the string becomes that region's
        /// description, shown above it. With no region it becomes a text region at (x, y), unless
        /// descriptions are enabled and force is false, in which case it stays pending. A consumed
        /// cell is set to null through the ref parameter, so it is never emitted twice.
        /// </summary>
        private void HandleDescription(RegionBase region, List<RegionBase> postCtrls, ref ICell cell, ref int x, int y, ref int yInc, bool force)
        {
            if (cell == null) return;
            if (region != null && region is MathRegion)
            {
                MathRegion math = (MathRegion)region;
                math.CreateDescription();
                math.Description.SetTranslationValue(cell.StringCellValue);
                math.Description.SetCurrentValue();
                math.DescriptionPosition = ElementPosition.Above;
                math.ShowDescription = true;
                math.PrePainter();
                cell = null;
            }
            else if (!tryToDefineVariablesDescription || force)
            {
                // The text region is placed at the row cursor; x then moves past it by its width
                // plus 36, and the row height grows to fit it.
                TextRegion text = new TextRegion();
                text.SetTranslationValue(cell.StringCellValue, GlobalParams.CurLang3Letter);
                SetPropertiesToRegion(cell, text);
                text.Location = new Point(x, y);
                postCtrls.Add(text);
                text.SetCurrentValue();
                x += GlobalParams.Grider(text.Size.Width) + 36;
                yInc = GlobalParams.Grider(Math.Max(yInc, text.Size.Height));
                cell = null;
            }
        }

        /// <summary>
        /// Copies cell formatting to a region. A border is set only when all four sides of the cell
        /// have one. Each workbook format reads fonts and colours through its own style classes.
        /// PrePainter runs last, and callers read Size only after this call.
        /// </summary>
        private void SetPropertiesToRegion(ICell cell, RegionBase region)
        {
            region.Border = cell.CellStyle.BorderTop != NPOI.SS.UserModel.BorderStyle.None && cell.CellStyle.BorderRight !=
                NPOI.SS.UserModel.BorderStyle.None && cell.CellStyle.BorderBottom != NPOI.SS.UserModel.BorderStyle.None && cell.CellStyle.BorderLeft !=
                NPOI.SS.UserModel.BorderStyle.None;


            if (cell.Sheet.Workbook is XSSFWorkbook)
            {
                XSSFCellStyle style = (XSSFCellStyle)cell.CellStyle;
                region.FontHeight = (int)style.GetFont().FontHeightInPoints;
                if (region is IRegionFormatable)
                {
                    ((IRegionFormatable)region).Bold = style.GetFont().IsBold;
                    ((IRegionFormatable)region).Italic = style.GetFont().IsItalic;
                    ((IRegionFormatable)region).Underline = style.GetFont().Underline != FontUnderlineType.None;
                }

                XSSFColor color = style.GetFont().GetXSSFColor();
                if (color != null)
                {
                    byte[] rgb = color.GetRgb();
                    // A white font colour is not copied, so the region keeps its own text colour.
                    if (rgb[0] != 255 || rgb[1] != 255 || rgb[2] != 255)
                        region.TextColor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                }

                // A background colour is copied only when the cell has a fill pattern.
                if (style.FillPattern != FillPattern.NoFill)
                {
                    byte[] rgb = style.FillForegroundXSSFColor.GetRgb();
                    region.BackColor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                }
            }
            else if (cell.Sheet.Workbook is HSSFWorkbook)
            {
                // In .xls files colours are indexed, so the font and fill colours are resolved to
                // RGB triplets.
                HSSFCellStyle style = (HSSFCellStyle)cell.CellStyle;
                HSSFFont font = (HSSFFont)style.GetFont(cell.Sheet.Workbook);
                HSSFColor fontColor = font.GetHSSFColor((HSSFWorkbook)cell.Sheet.Workbook);
                if (fontColor != null)
                {
                    byte[] rgb = fontColor.GetTriplet();
                    region.TextColor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                }

                region.FontHeight = (int)font.FontHeightInPoints;
                if (region is IRegionFormatable)
                {
                    ((IRegionFormatable)region).Italic = font.IsItalic;
                    ((IRegionFormatable)region).Bold = font.Boldweight == (short)FontBoldWeight.Bold;
                    ((IRegionFormatable)region).Underline = font.Underline != FontUnderlineType.None;
                }

                if (style.FillPattern != NPOI.SS.UserModel.FillPattern.NoFill)
                {
                    byte[] rgb = ((HSSFColor)style.FillForegroundColorColor).GetTriplet();
                    region.BackColor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                }

            }
            region.PrePainter();
        }

        #endregion IPluginOpenFileTypes Members
        #region IPluginSaveFileTypes Members

        /// <summary>
        /// A new, empty workbook is chosen by the exact extension; any other extension returns
        /// false and nothing is written.
        /// </summary>
        bool IPluginSaveFileTypes.SaveFileType(Stream stream, RegionsEnumerator enumerator, FileContext context)
        {
            if (context.Extension == ".xls")
            {
                IWorkbook book = new HSSFWorkbook();
                return SaveFile(book, stream, enumerator, context);

            }
            if (context.Extension == ".xlsx")
            {
                IWorkbook book = new XSSFWorkbook();
                return SaveFile(book, stream, enumerator, context);
            }
            return false;
        }

        /// <summary>
        /// Writes visible regions in enumeration order into one sheet, each starting on a new row
        /// at indexrow. indexcol stays 0, so all content starts in the first column.
        /// </summary>
        private bool SaveFile(IWorkbook book, Stream stream, RegionsEnumerator enumerator, FileContext context)
        {
            var sheet = book.CreateSheet("Worksheet #1");
            var drawing = sheet.CreateDrawingPatriarch();

            int indexrow = 0;
            int indexcol = 0;
            enumerator.FilterInvisible = true;
            while (enumerator.MoveNext())
            {
                // A formattable region (text) becomes one cell holding its string form and uses
                // one row.
                if (enumerator.Current is IRegionFormatable)
                {
                    ICell cell = sheet.CreateRow(indexrow).CreateCell(indexcol);
                    cell.SetCellValue(enumerator.Current.ToString());
                    this.SetPropertiesToCell(cell, enumerator.Current);
                    indexrow++;
                }
                else if (enumerator.Current is MathRegion)
                {
                    IRow row = sheet.CreateRow(indexrow);
                    ICell cell1 = row.CreateCell(indexcol);
                    ICell cell2 = row.CreateCell(indexcol + 1);
                    MathRegion region = enumerator.Current as MathRegion;
                    Term[][] terms = null;
                    // A math region is split at its "=" operator into name and value cells, or at
                    // ":" if there is no "=". For example, "x:5" gives "x" and "5", and braces
                    // become parentheses. With neither operator both cells stay empty but are
                    // still styled, and the row is still used.
                    int indOp = SMath.Manager.Expression.IndexOf(region.Terms, new[] { new Term("=", TermType.Operator, 2) });
                    if (indOp != -1)
                    {
                        terms = SMath.Manager.Expression.Split(region.Terms, indOp);
                        string left = Converter.ToStringStandard(terms[0]);
                        string right = Converter.ToStringStandard(terms[1]).Replace("{", "(").Replace("}", ")");
                        cell1.SetCellValue(left);
                        cell2.SetCellValue(right);
                    }
                    else
                    {
                        indOp = SMath.Manager.Expression.IndexOf(region.Terms, new[] { new Term(":", TermType.Operator, 2) });
                        if (indOp != -1)
                        {
                            terms = SMath.Manager.Expression.Split(region.Terms, indOp);
                            string left = Converter.ToStringStandard(terms[0]);
                            string right = Converter.ToStringStandard(terms[1]).Replace("{", "(").Replace("}", ")");
                            cell1.SetCellValue(left);
                            cell2.SetCellValue(right);
                        }

                    }
                    this.SetPropertiesToCell(cell1, region);
                    this.SetPropertiesToCell(cell2, region);

                    indexrow += 1;
                }
                else if (!(enumerator.Current is AreaRegion))
                {
                    // Any other region except areas, which are skipped, is rendered on white and
                    // stored as a picture. The rows it covers are ceil(height / 18) + 1: a bitmap
                    // 40 high takes ceil(2.22) + 1 = 4 rows. Those rows are created first, and the
                    // anchor spans columns 0 to 2 over them.
                    float line = 18;
                    var bitmap = enumerator.Current.DrawToBitmap(Color.White, false);
                    int countLine = (int)Math.Ceiling(bitmap.Height / line) + 1;
                    for (int i = 0; i < countLine; i++)
                    {
                        sheet.CreateRow(indexrow + i).CreateCell(indexcol);
                    }
                    IClientAnchor anchor = null;
                    if (book is HSSFWorkbook)
                    {
                        anchor = new HSSFClientAnchor(0, 0, 0, 0, 0, indexrow, 2, indexrow + countLine);
                    }
                    else if (book is XSSFWorkbook)
                    {
                        anchor = new XSSFClientAnchor(0, 0, 0, 0, 0, indexrow, 2, indexrow + countLine);
                    }
                    // The picture moves with the cells without resizing with them.
                    anchor.AnchorType = AnchorType.MoveDontResize;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // The PNG bytes are added to the workbook. The picture is then anchored
                        // and resized to its natural size from the anchor's top-left cell.
                        var picture = drawing.CreatePicture(anchor, book.AddPicture(ms.ToArray(), NPOI.SS.UserModel.PictureType.PNG));
                        picture.Resize();
                    }
                    bitmap.Dispose();
                    // The row cursor skips past the rows the picture covers.
                    indexrow += countLine;
                }
            }

            //force recalculation of formulas
            sheet.ForceFormulaRecalculation = true;

            // The workbook is written into the caller's stream, which is left open.
            book.Write(stream);
            return true;
        }

        /// <summary>
        /// Each call creates a new font and cell style, so the workbook gets one of each per
        /// written cell. Black text and white background are the defaults: a white background turns
        /// the fill off, and non-black text gets its own colour.
        /// </summary>
        private void SetPropertiesToCell(ICell cell, RegionBase region)
        {
            IWorkbook book = cell.Sheet.Workbook;

            IFont font = book.CreateFont();
            font.FontName = region.Font.Name;
            font.FontHeightInPoints = (short)region.FontHeight;
            ICellStyle style = book.CreateCellStyle();
            style.SetFont(font);
            // Solid fill is set first and switched back to NoFill below when the background is
            // white.
            style.FillPattern = FillPattern.SolidForeground;

            style.BorderLeft = style.BorderRight = style.BorderTop = style.BorderBottom = region.Border ? NPOI.SS.UserModel.BorderStyle.Thin : NPOI.SS.UserModel.BorderStyle.None;

            if (book is XSSFWorkbook)
            {
                XSSFColor color = new XSSFColor(Color.Black);
                if (region.TextColor.R != 0 || region.TextColor.G != 0 || region.TextColor.B != 0)
                    color = new XSSFColor(region.TextColor);
                ((XSSFFont)font).SetColor(color);

                if (region.BackColor.R != 255 || region.BackColor.G != 255 || region.BackColor.B != 255)
                {
                    color = new XSSFColor(region.BackColor);
                    ((XSSFCellStyle)style).SetFillForegroundColor(color);
                }
                else
                    style.FillPattern = FillPattern.NoFill;
                if (region is IRegionFormatable)
                {
                }
            }
            else if (book is HSSFWorkbook)
            {
                // .xls colours come from a fixed palette, so text and background colours are
                // mapped to the nearest palette entry.
                HSSFPalette palette = ((HSSFWorkbook)book).GetCustomPalette();
                HSSFColor color = palette.FindColor(0, 0, 0);
                if (region.TextColor.R != 0 || region.TextColor.G != 0 || region.TextColor.B != 0)
                    color = palette.FindSimilarColor(region.TextColor.R, region.TextColor.G, region.TextColor.B);
                font.Color = color.Indexed;

                if (region.BackColor.R != 255 || region.BackColor.G != 255 || region.BackColor.B != 255)
                {
                    color = palette.FindSimilarColor(region.BackColor.R, region.BackColor.G, region.BackColor.B);
                    style.FillForegroundColor = color.Indexed;
                }
                else
                    style.FillPattern = FillPattern.NoFill;


                // Bold, italic and underline are copied from formattable regions into the .xls
                // font.
                if (region is IRegionFormatable)
                {
                    font.IsItalic = ((IRegionFormatable)region).Italic;
                    font.Boldweight = ((IRegionFormatable)region).Bold ? (short)FontBoldWeight.Bold : (short)FontBoldWeight.Normal;
                    font.Underline = ((IRegionFormatable)region).Underline ? FontUnderlineType.Single : FontUnderlineType.None;
                }
            }

            cell.CellStyle = style;
            region.PrePainter();
        }

        #endregion IPluginSaveFileTypes Members
        #region IPluginHandleFileTypes Members

        /// <summary>
        /// Returns the file types built in Initialize.
        /// </summary>
        FileType[] IPluginHandleFileTypes.FileTypesHandled
        {
            get { return fileTypesHandled; }
        }

        #endregion IPluginHandleFileTypes Members
        #region IPlugin Members

        AssemblyInfo[] IPlugin.Dependences
        {
            get { return dependences; }
        }

        void IPlugin.Initialize()
        {
            // Declares the host application assembly, with the minimum version and identifier
            // given here, as the one dependency.
            dependences = new AssemblyInfo[] { new AssemblyInfo("SMath Studio", new Version(0, 95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")) };
            // Both formats are registered for opening and saving, matching the two extensions
            // OpenFileType and SaveFileType accept.
            fileTypesHandled = new FileType[] {
                                                  new FileType("Excel files", new string[] {".xls"}, FileBehavior.Opening | FileBehavior.Saving),
                                                  new FileType("Excel Open XML Format files", new string[] {".xlsx"}, FileBehavior.Opening | FileBehavior.Saving)
                                              };
        }

        #endregion IPlugin Members
        #region IDisposable Members

        /// <summary>
        /// Nothing held across calls needs releasing.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        #endregion
    }
}
