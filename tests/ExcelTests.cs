/*
 * Tests the Excel file-type plug-in through Worksheet.Host in both directions. Book writes a
 * temporary workbook with NPOI. Open answers the plug-in's Options dialog before host.Open, so the
 * chosen sheet and switches take effect. Shown turns regions into strings, math in standard form
 * and others by ToString, to compare what a reading produced. The import tests trace cells into
 * texts, definitions named by their cell, and evaluations; the export tests read the saved
 * workbook back with NPOI.
 */
using System;
using System.IO;
using System.Linq;
using ExcelFileType;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using SMath.Control;
using SMath.Manager;
using Xunit;

namespace Tests
{
	public class ExcelTests
	{
		static readonly Worksheet.Host host = new Worksheet.Host(AppDomain.CurrentDomain.BaseDirectory);

		/// <summary>Rows of cells: a string, a number, or a formula starting with "=".</summary>
		static string Book(string extension, params string[][] rows)
		{
			// .xls is written in the older binary format by HSSF, every other extension by XSSF.
			IWorkbook book = extension == ".xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
			ISheet sheet = book.CreateSheet("First");
			// A second sheet holding 7 in A1 is always added, for the test that picks sheet index
			// 1.
			book.CreateSheet("Second").CreateRow(0).CreateCell(0).SetCellValue(7);
			for (int i = 0; i < rows.Length; i++)
			{
				IRow row = sheet.CreateRow(i);
				for (int j = 0; j < rows[i].Length; j++)
				{
					string value = rows[i][j];
					double number;
					// A null entry leaves that cell out, making a gap in the row.
					if (value == null) continue;
					// A leading = gives a formula without it. A number parsed in the invariant
					// culture, such as 2.5, is stored as a number in any locale; everything else
					// stays a string.
					if (value.StartsWith("=")) row.CreateCell(j).SetCellFormula(value.Substring(1));
					else if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)) row.CreateCell(j).SetCellValue(number);
					else row.CreateCell(j).SetCellValue(value);
				}
			}
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
			using (Stream stream = File.Create(path)) book.Write(stream);
			return path;
		}

		static Document Open(string path, bool units, bool descriptions, bool collapsed, bool title, out string shownTitle, int sheet = 0)
		{
			// Armed before host.Open, whose Options dialog is modal; it picks the sheet by index
			// and sets the four switches.
			Dialogs.Answer<Options>("OK", o =>
			{
				o.cbWorksheets.SelectedIndex = sheet;
				o.cbUnits.Checked = units;
				o.cbDescriptions.Checked = descriptions;
				o.cbCollapsedArea.Checked = collapsed;
				o.cbWorksheetTitle.Checked = title;
			});
			return host.Open(path, out shownTitle);
		}

		static string[] Shown(Document document)
		{
			return document.Regions.Select(r => r is MathRegion ? Converter.ToStringStandard(((MathRegion)r).Terms) : r.ToString()).ToArray();
		}

		[Fact]
		public void OpensASheetAsDefinitionsEvaluationsAndTexts()
		{
			string title;
			// With the title switch on, the first cell Beam becomes the title and still shows as a
			// text; 2*B2 evaluates to 2*2.5 = 5.
			Document document = Open(Book(".xlsx", new[] { "Beam" }, new[] { "Length", "2.5" }, new[] { "Double", "=2*B2" }), false, false, false, true, out title);
			Assert.Equal("Beam", title);
			Assert.Equal(new[] { "Beam", "Length", "B2:2.5", "Double", "B3:2*B2", "B3=5" }, Shown(document));
		}

		[Fact]
		public void CancelOpensNothing()
		{
			Dialogs.Answer<Options>("Cancel");
			string title;
			// Cancel in Options makes host.Open return null.
			Assert.Null(host.Open(Book(".xls", new[] { "1" }), out title));
		}

		[Fact]
		public void OpensTheChosenSheet()
		{
			string title;
			Document document = Open(Book(".xls", new[] { "1" }), false, false, false, true, out title, 1);
			Assert.Equal(new[] { "A1:7" }, Shown(document));
		}
	
		[Fact]
		public void UnitsAttachToDefinitionsAndEvaluationsAndDivideLaterReferences()
		{
			string title;
			// Each value has its unit string in the cell to its right, with ** as the power sign.
			string path = Book(".xlsx", new[] { "4", "kN/m**2" }, new[] { "2", "m" }, new[] { "=A1*A2", "kN/m" }, new[] { "=ROUND(SQRT(A2*A2*A2*A2),3)", "m**2" });
			// With units off, those unit cells stay plain texts.
			Assert.Equal(new[] { "A1:4", "kN/m**2", "A2:2", "m", "A3:A1*A2", "A3=8", "kN/m", "A4:round(sqrt(A2*A2*A2*A2),3)", "A4=4", "m**2" }, Shown(Open(path, false, false, false, false, out title)));
			Document document = Open(path, true, false, false, false, out title);
			// With units on, they attach as ^ powers, and A3's A1*A2 becomes A1/1000*A2. A3
			// therefore shows 4/1000*2 = 0.008 in kN/m, while A4 keeps its formula and shows 4 in
			// m^2.
			Assert.Equal(new[] { "A1:4*'kN/'m^2", "A2:2*'m", "A3:A1/1000*A2", "A3=0.008@'kN/'m", "A4:round(sqrt(A2*A2*A2*A2),3)", "A4=4@'m^2" }, Shown(document));
			// Index 3 is A3's evaluation, after the definitions of A1, A2 and A3.
			var evaluation = (MathRegion)document.Regions.ElementAt(3);
			Assert.Equal(Converter.ToTerms("'kN/'m").Select(t => t.Text), evaluation.Units.Select(t => t.Text));
		}

		[Fact]
		public void StringsLeftOfValuesBecomeDescriptionsOnlyWhenAsked()
		{
			string title;
			string path = Book(".xls", new[] { "Notes" }, new[] { "Length", "2" }, new[] { "Twice", "=2*B2" });
			// Notes has no value to its right and stays a text; Length and Twice become
			// descriptions.
			Document document = Open(path, false, true, false, false, out title);
			Assert.Equal(new[] { "Notes", "B2:2", "B3:2*B2", "B3=4" }, Shown(document));
			var described = document.Regions.OfType<MathRegion>().Where(m => m.ShowDescription).ToArray();
			Assert.Equal(new[] { "Length", "Twice" }, described.Select(m => m.Description.Text));
			// A description goes to the definition B2:2 and, for a formula, to its evaluation B3=4
			// rather than to B3:2*B2.
			Assert.Equal(new[] { "B2:2", "B3=4" }, described.Select(m => Converter.ToStringStandard(m.Terms)));
			Assert.Equal(new[] { "Notes", "Length", "B2:2", "Twice", "B3:2*B2", "B3=4" }, Shown(Open(path, false, false, false, false, out title)));
		}

		[Fact]
		public void FormulasMoveIntoACollapsedAreaAboveTheGrid()
		{
			string title;
			// B2 and C2 hold formulas, so their definitions go into the collapsed top area and
			// only their evaluations stay with the grid.
			Document document = Open(Book(".xlsx", new[] { "Title", "1" }, new[] { "Other", "=B1+1", "=SUM(B1:B2)" }), false, false, true, true, out title);
			Assert.Equal("Title", title);
			var areas = document.Regions.OfType<AreaRegion>().ToArray();
			Assert.True(areas[0].Top && areas[0].Collapsed && areas[0].Label == "Equations");
			Assert.False(areas[1].Top);
			// SUM over B1:B2 becomes sum of a 1 by 2 matrix of the cells; an unlabelled second
			// area ends the hidden block and shows as an empty string.
			Assert.Equal(new[] { "Equations", "B2:B1+1", "C2:sum(mat(B1,B2,1,2))", "", "Title", "B1:1", "Other", "B2=2", "C2=3" },
				document.Regions.Select(r => r is AreaRegion ? ((AreaRegion)r).Label ?? "" : Shown(new[] { r })[0]));
			// That closing area lies above the title text.
			Assert.True(areas[1].Location.Y < document.Regions.Where(r => r.ToString() == "Title").Single().Location.Y);
		}

		/// <summary>
		/// Wraps loose regions in a new document to reuse the document overload of Shown.
		/// </summary>
		static string[] Shown(RegionBase[] regions)
		{
			var document = new Document();
			document.Regions.AddRange(regions);
			return Shown(document);
		}

		[Fact]
		public void SavesTextsMathSplitAtTheOperatorAndOtherRegionsAsPictures()
		{
			var document = new Document();
			var text = new TextRegion { Location = new System.Drawing.Point(9, 9), Border = true, TextColor = System.Drawing.Color.Red };
			text.SetTranslationValue("Loads");
			text.SetCurrentValue();
			text.Bold = true;
			document.Add(text);
			host.InsertMath(document, "a:2", new System.Drawing.Point(9, 30));
			host.InsertMath(document, "a=", new System.Drawing.Point(9, 50));
			document.Add(new AreaRegion { Location = new System.Drawing.Point(9, 70), Label = "skipped" });
			var plugin = host.PluginsOf<IPluginCustomRegion>().Single();
			host.RunMenu(plugin, plugin.GetMenuItems(host.Session)[0].Children[0], document, new System.Drawing.Point(9, 90));
			document.Evaluate();
			foreach (string extension in new[] { ".xlsx", ".xls" })
			{
				string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
				host.Save(document, path);
				IWorkbook book;
				using (Stream stream = File.OpenRead(path)) book = WorkbookFactory.Create(stream);
				ISheet sheet = book.GetSheetAt(0);
				// The first three rows hold only strings: the text, then each math region split at
				// its operator into a name and a value, so both a:2 and a= give a and 2.
				Assert.Equal(new[] { "Loads", "a", "2", "a", "2" }, Enumerable.Range(0, 3).SelectMany(i => sheet.GetRow(i).Cells.Select(c => c.StringCellValue)));
				ICellStyle style = sheet.GetRow(0).GetCell(0).CellStyle;
				Assert.Equal(BorderStyle.Thin, style.BorderTop);
				Assert.Equal(extension == ".xls", style.GetFont(book).IsBold);
				// The CheckBoxList is the one region saved as a picture.
				Assert.Single(book.GetAllPictures());
			}
		}

		[Fact]
		public void CellFormatsCarryOverBothWays()
		{
			// A cell with bold, italic, underlined 14-point red text, a yellow solid fill and thin
			// borders is read into one text region, then saved again.
			foreach (string extension in new[] { ".xls", ".xlsx" })
			{
				IWorkbook book = extension == ".xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
				ICell cell = book.CreateSheet("Formats").CreateRow(0).CreateCell(0);
				cell.SetCellValue("Styled");
				IFont font = book.CreateFont();
				font.IsBold = font.IsItalic = true;
				font.Underline = FontUnderlineType.Single;
				font.FontHeightInPoints = 14;
				font.Color = IndexedColors.Red.Index;
				ICellStyle style = book.CreateCellStyle();
				style.SetFont(font);
				style.FillPattern = FillPattern.SolidForeground;
				style.FillForegroundColor = IndexedColors.Yellow.Index;
				style.BorderTop = style.BorderBottom = style.BorderLeft = style.BorderRight = BorderStyle.Thin;
				cell.CellStyle = style;
				string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
				using (Stream stream = File.Create(path)) book.Write(stream);

				string title;
				Document document = Open(path, false, false, false, false, out title);
				var text = (TextRegion)document.Regions.Single();
				Assert.True(text.Bold && text.Italic && text.Underline && text.Border);
				Assert.Equal(14, text.FontHeight);
				// Colors compare by ARGB value, since Color equality also compares how a color was
				// made, such as from a known name.
				Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0).ToArgb(), text.TextColor.ToArgb());
				Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 0).ToArgb(), text.BackColor.ToArgb());

				string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
				host.Save(document, saved);
				using (Stream stream = File.OpenRead(saved)) book = WorkbookFactory.Create(stream);
				cell = book.GetSheetAt(0).GetRow(0).GetCell(0);
				Assert.Equal(14, cell.CellStyle.GetFont(book).FontHeightInPoints);
				Assert.Equal(BorderStyle.Thin, cell.CellStyle.BorderLeft);
				Assert.Equal(FillPattern.SolidForeground, cell.CellStyle.FillPattern);
			}
		}
	}
}
