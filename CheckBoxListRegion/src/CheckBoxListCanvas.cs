/*
 * Hosts a check-box list as a worksheet region. Each entry is either a quoted string or a math
 * expression held as a Term array. CalculateCellsSizes lays the entries out in a grid and fixes
 * ControlSize from the widest cell in each column and the tallest cell in each row. OnPaint walks
 * the same grid to draw each box and its label. CheckHover turns a pointer position into a 1-based
 * MouseOverIndex, which OnMouseDown toggles in CheckedIndices. ListValues, SplitEvery and Layout
 * must stay in step with ColsWidth and RowsHeight, so any change to them needs CalculateCellsSizes
 * before the next paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SMath.Control;
using SMath.Manager;
using SMath.Math;
using System.Collections.Generic;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace CheckBoxListRegion
{
    public class CheckBoxListCanvas : RegionEvaluable
    {
        /// <summary>
        /// Chooses what OnPaint draws inside a checked box: a small filled square, or a filled box
        /// with one of three images on top.
        /// </summary>
        public enum MarkType { Square, CheckMark, BallotX, CossX }

        System.Timers.Timer MouseWheelRestore = new System.Timers.Timer(500);

        Color MainBgColor = Color.Transparent;
        Color ButtonBgColor = Color.White;
        Color ButtonBorderColor = Color.FromArgb(255, 60, 60, 60);
        Color ButtonCheckedColor = Color.Black;

        StringFormat ValueSF = new StringFormat();

        /// <summary>
        /// Holds 1-based item numbers, so item 0 of ListValues is checked when this list contains
        /// 1; OnMouseDown keeps it sorted.
        /// </summary>
        public List<string> AvailableItems { get; set; }
        public string SelectedItemName { get; set; }
        public List<Term[]> ListValues { get; set; }
        public List<int> CheckedIndices { get; set; }

        /// <summary>
        /// Holds the 1-based number of the item under the pointer, or 0 when there is none.
        /// CheckHover sets it and OnMouseDown reads it.
        /// </summary>
        public int MouseOverIndex { get; set; }
        
        public Orientation Layout { get; set; }
        public int DefaultSplit { get; set; }
        /// <summary>
        /// Sets the number of columns per row when Layout is Vertical, or the number of rows per
        /// column when it is Horizontal. It is used as a divisor, so it must be at least 1.
        /// </summary>
        public int SplitEvery { get; set; }
        public int[] ColsWidth { get; set; }
        public int[] RowsHeight { get; set; }
        public Size ControlSize { get; set; }

        public Font TextFont { get; set; }

        public MarkType CheckedMarks { get; set; }

        public bool IsFocused = false;

        /// <summary>
        /// Sets TextFont before CleanData, because CleanData measures the placeholder entry with
        /// that font. It then takes Size from the ControlSize that the measurement produced.
        /// </summary>
        public CheckBoxListCanvas(SessionProfile sessionProfile) : base(sessionProfile)
        {
            AvailableItems = new List<string>();
            SelectedItemName = string.Empty;
            Layout = Orientation.Vertical;
            DefaultSplit = 0;
            MouseOverIndex = 0;
            CheckedIndices = new List<int>();
            CheckedMarks = MarkType.CheckMark;
            TextFont = new Font(FontFamily.GenericMonospace, 10f);
            ValueSF.Alignment = StringAlignment.Near;
            ValueSF.LineAlignment = StringAlignment.Center;
            CleanData();
            Size = ControlSize;
        }

        /// <summary>
        /// Copies ListValues and CheckedIndices into new lists, so later adds and removes on the
        /// clone do not touch the source. The Term arrays inside are shared by reference, and the
        /// cell-size arrays are cloned.
        /// </summary>
        public CheckBoxListCanvas(CheckBoxListCanvas region) : base(region)
        {
            SelectedItemName = region.SelectedItemName;
            ListValues = new List<Term[]>(region.ListValues.ToArray());
            CheckedIndices = new List<int>(region.CheckedIndices.ToArray());
            Layout = region.Layout;
            DefaultSplit = region.DefaultSplit;
            SplitEvery = region.SplitEvery;
            ColsWidth = (int[])region.ColsWidth.Clone();
            RowsHeight = (int[])region.RowsHeight.Clone();
            MouseOverIndex = 0;
            TextFont = region.TextFont;
            ControlSize = region.ControlSize;
            Size = ControlSize;
            CheckedMarks = region.CheckedMarks;
            ValueSF.Alignment = StringAlignment.Near;
            ValueSF.LineAlignment = StringAlignment.Center;
        }

        public override RegionBase Clone()
        {
            return new CheckBoxListCanvas(this);
        }

        /// <summary>
        /// Rebuilds each cell's position in the same order CalculateCellsSizes uses. Each new
        /// column moves right by 40 plus the previous column's width, and each new row moves down
        /// by the previous row's height. Column 0 starts at X + 12 and row 0 at Y + 6 of the clip
        /// rectangle.
        /// </summary>
        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            BackColor = Color.Transparent;
            Border = false;
            using (SolidBrush bgBrush = new SolidBrush(MainBgColor))
            using (SolidBrush cbbgBrush = new SolidBrush(ButtonBgColor))
            using (SolidBrush cbcheckedBrush = new SolidBrush(ButtonCheckedColor))
            using (SolidBrush textBrush = new SolidBrush(TextColor))
            using (Pen cbBorderPen = new Pen(ButtonBorderColor, 1))
            {
                e.Graphics.FillRectangle(bgBrush, e.ClipRectangle);

                int ofX = 0;
                int ofY = 0;

                for (int i = 0; i < ListValues.Count; i++)
                {
                    int targetLine;
                    int targetCol;
                    if (Layout == Orientation.Vertical)
                    {
                        targetLine = i / SplitEvery;
                        targetCol = i % SplitEvery;

                        // At the start of a row, only the Y offset moves. The X offset is reset
                        // further down because targetCol is 0.
                        if (targetCol == 0)
                        {
                            if (targetLine > 0)
                            {
                                ofY += RowsHeight[targetLine - 1];
                            }
                        }
                        else {
                            ofX += 40 + ColsWidth[targetCol - 1];                            
                        }
                    }
                    else {
                        targetCol = i / SplitEvery;
                        targetLine = i % SplitEvery;

                        if (targetLine == 0)
                        {
                            if (targetCol > 0)
                            {
                                ofX += 40 + ColsWidth[targetCol - 1];
                            }
                        }
                        else
                        {
                            ofY += RowsHeight[targetLine - 1];
                        }
                    }

                    if (targetCol == 0) {
                        ofX = e.ClipRectangle.X + 12;
                    }
                    if (targetLine == 0) {
                        ofY = e.ClipRectangle.Y + 6;
                    }

                    int w = ColsWidth[targetCol];
                    int h = RowsHeight[targetLine];
                    // Centers the check box vertically. For a 30-pixel row, pad is 6 and the
                    // 14-pixel box spans offsets 8 to 22, leaving 8 pixels above and below.
                    int pad = (h - 18) / 2;

                    Rectangle cbrect = new Rectangle(ofX, ofY + pad + 2, 14, 14);
                    e.Graphics.FillRectangle(cbbgBrush, cbrect);
                    // CheckedIndices is 1-based, hence i + 1.
                    if (CheckedIndices.Contains(i + 1))
                    {
                        switch (CheckedMarks)
                        {
                            case MarkType.Square:
                                e.Graphics.FillRectangle(cbcheckedBrush, new RectangleF(ofX + 3, ofY + pad + 5, 9, 9));
                                break;
                            case MarkType.BallotX:
                                e.Graphics.FillRectangle(cbcheckedBrush, cbrect);
                                e.Graphics.DrawImage(Resources.ballot_X, cbrect.Location);
                                break;
                            case MarkType.CheckMark:
                                e.Graphics.FillRectangle(cbcheckedBrush, cbrect);
                                e.Graphics.DrawImage(Resources.check_mark, cbrect.Location);
                                break;
                            case MarkType.CossX:
                                e.Graphics.FillRectangle(cbcheckedBrush, cbrect);
                                e.Graphics.DrawImage(Resources.cross_X, cbrect.Location);
                                break;
                            default:
                                throw new Exception("Invalid value for MarkType");
                        }
                    }
                    e.Graphics.DrawRectangle(cbBorderPen, cbrect);

                    // A single term whose text starts with a quote is drawn as plain text. The
                    // first and last characters are stripped, so "abc" with its quotes becomes
                    // abc.
                    if (ListValues[i].Length == 1 && ListValues[i][0].Text.StartsWith("\"")) {
                        string textToDraw = ListValues[i][0].Text.Substring(1, ListValues[i][0].Text.Length - 2);
                        RectangleF textrect = new RectangleF(ofX + 27, ofY, w, h);

                        e.Graphics.DrawString(textToDraw, TextFont, textBrush, textrect, ValueSF);
                    }
                    else {
                        // Other entries are laid out by a temporary MathRegion and copied onto
                        // this canvas. If the terms cannot be prepared, a "#" number term marked
                        // as the error term is drawn in their place.
                        MathRegion placeholderRegion = new MathRegion(SessionProfile);
                        placeholderRegion.Font = TextFont;
                        placeholderRegion.BackColor = Color.Transparent;
                        placeholderRegion.TextColor = TextColor;
                        try {
                            placeholderRegion.Terms = ListValues[i];
                            placeholderRegion.PrePainter();
                        }
                        catch
                        {
                            placeholderRegion.Terms = new Term[1];
                            placeholderRegion.Terms[0] = new Term("#", TermType.Number, 0);
                            placeholderRegion.ErrorTerm = 0;
                            placeholderRegion.PrePainter();
                        }

                        int gox = ofX - 2;
                        // Puts the expression's Middle line on the row's vertical center, so
                        // expressions of different heights line up with their check boxes.
                        int goy = ofY - 2 + (RowsHeight[targetLine] / 2) - placeholderRegion.Middle;

                        placeholderRegion.DrawToBitmap(e.Graphics, new Point(27 + gox, goy));
                        placeholderRegion.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Forces the region back to the size computed by CalculateCellsSizes before the base class
        /// resizes.
        /// </summary>
        protected override void Resize()
        {
            Size = ControlSize;
            base.Resize();
        }

        public override void OnEvaluation(SMath.Math.Store store)
        {
        }

        /// <summary>
        /// Toggles the item under the pointer. The redraw is left to OnMouseUp, which invalidates
        /// the region.
        /// </summary>
        public override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (MouseOverIndex > 0) {
                if (CheckedIndices.Contains(MouseOverIndex))
                {
                    CheckedIndices.Remove(MouseOverIndex);
                }
                else {
                    CheckedIndices.Add(MouseOverIndex);
                }
                CheckedIndices.Sort();
            }            
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Invalidate();
        }

        public void UpdateSelectedIndex() {
            Invalidate();
        }

        /// <summary>
        /// Works out which cell the pointer is in by walking the same column and row boundaries
        /// used for sizing. Columns start at 6 and are each 40 plus their width; rows start at 6
        /// and are each their height. A position past the last boundary falls into the last column
        /// or row.
        /// </summary>
        public void CheckHover(MouseEventArgs e)
        {
            if (InnerBounds.Contains(e.Location))
            {
                int targetLine = RowsHeight.Length - 1;
                int targetCol = ColsWidth.Length - 1;
                int ofX = 6;
                for (int i = 0; i < ColsWidth.Length; i++)
                {
                    ofX += 40 + ColsWidth[i];
                    if (e.Location.X < ofX)
                    {
                        targetCol = i;
                        break;
                    }
                }

                int ofY = 6;
                for (int i = 0; i < RowsHeight.Length; i++)
                {
                    ofY += RowsHeight[i];
                    if (e.Location.Y < ofY)
                    {
                        targetLine = i;
                        break;
                    }
                }
                int itemIndex = 1 + ((Layout == Orientation.Vertical) ? (targetLine * ColsWidth.Length + targetCol) : (targetCol * RowsHeight.Length + targetLine));
                MouseOverIndex = (itemIndex <= ListValues.Count) ? itemIndex : 0;
            }
            else {
                MouseOverIndex = 0;
            }
            Invalidate();
        }

        /// <summary>
        /// Measures each entry off-screen on a 1x1 bitmap. The largest width per column and the
        /// largest height per row then become ColsWidth and RowsHeight. For example, 5 items with
        /// SplitEvery 2 in Vertical layout give 2 columns and ceil(5/2) = 3 rows.
        /// </summary>
        public void CalculateCellsSizes()
        {
            using (Bitmap bitmap = new Bitmap(1, 1)) using (Graphics g = Graphics.FromImage(bitmap)) { 
                int rows, cols;
                if (Layout == Orientation.Vertical)
                {
                    cols = SplitEvery;
                    rows = (int)Math.Ceiling((double)ListValues.Count / SplitEvery);
                }
                else {
                    rows = SplitEvery;
                    cols = (int)Math.Ceiling((double)ListValues.Count / SplitEvery);
                }

                RowsHeight = new int[rows];
                for (int i = 0; i < rows; i++)
                {
                    RowsHeight[i] = 0;
                }
                ColsWidth = new int[cols];
                for (int i = 0; i < cols; i++)
                {
                    ColsWidth[i] = 0;
                }

                for (int i = 0; i < ListValues.Count; i++)
                {
                    int targetLine, targetCol;
                    if (Layout == Orientation.Vertical)
                    {
                        targetLine = i / SplitEvery;
                        targetCol = i % SplitEvery;
                    }
                    else {
                        targetCol = i / SplitEvery;
                        targetLine = i % SplitEvery;
                    }

                    Size entrySize = new Size();
                    if (ListValues[i].Length == 1 && ListValues[i][0].Text.StartsWith("\""))
                    {
                        string textToMeasure = ListValues[i][0].Text.Substring(1, ListValues[i][0].Text.Length - 2);
                        // The trailing underscore makes the measurement include extra width past
                        // the last character. Rows are kept at least 30 pixels tall.
                        entrySize = g.MeasureString(textToMeasure + "_", TextFont).ToSize();
                        entrySize = new Size(entrySize.Width, Math.Max(entrySize.Height, 30));
                    }
                    else {
                        MathRegion placeholderRegion = new MathRegion(SessionProfile);
                        placeholderRegion.Font = TextFont;
                        try {
                            placeholderRegion.Terms = ListValues[i];
                            placeholderRegion.PrePainter();
                        }
                        catch
                        {
                            placeholderRegion.Terms = new Term[1];
                            placeholderRegion.Terms[0] = new Term("#", TermType.Number, 0);
                            placeholderRegion.PrePainter();
                        }
                        // Makes the cell twice as tall as the larger part of the expression above
                        // or below Middle, so centering on Middle in OnPaint never overflows. For
                        // Middle 10 and height 26 this is 2*16 - 2 = 30, which is also the floor.
                        int eSize = Math.Max(2 * Math.Max(placeholderRegion.Middle, placeholderRegion.Size.Height - placeholderRegion.Middle) - 2, 30);
                        entrySize = new Size(placeholderRegion.Size.Width - 6, eSize);
                        placeholderRegion.Dispose();
                    }

                    if (entrySize.Width > ColsWidth[targetCol])
                    {
                        ColsWidth[targetCol] = entrySize.Width;
                    }
                    if (entrySize.Height > RowsHeight[targetLine])
                    {
                        RowsHeight[targetLine] = entrySize.Height;
                    }
                }

                // Width is 10 plus 40 per column plus each column width. Height is 12 plus each
                // row height.
                int w = 10;
                for (int i = 0; i < ColsWidth.Length; i++) {
                    w += 40 + ColsWidth[i];
                }
                int h = 12;
                for (int i = 0; i < RowsHeight.Length; i++)
                {
                    h += RowsHeight[i];
                }

                ControlSize = new Size(w, h);
                Size = ControlSize;
            }
        }

        /// <summary>
        /// Resets the list to a single "#" placeholder entry in a 2-wide grid and remeasures, so
        /// ControlSize and the size arrays match the new ListValues.
        /// </summary>
        public void CleanData()
        {
            ListValues = new List<Term[]>();
            ListValues.Add(new Term[1] { new Term("#", TermType.Number, 0) });
            SplitEvery = 2;

            CalculateCellsSizes();
            Invalidate();
        }
    }
}
