/*
 * Drives the plug-in's CheckBoxList region through Worksheet.Host as a user would. It checks both
 * the items the list shows and the value that the evaluation sel= below it receives. Each test
 * starts from Sheet, which builds M, the list named sel and sel= in a fresh document. The test
 * then clicks, uses the context menu, the settings dialog or the viewer controls, saves and
 * reopens, or reads XML. A modal dialog is answered by Dialogs.Answer, which must be armed before
 * the click that opens it. Clicks on items first wait out the double-click time, so that two of
 * them never pair.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CheckBoxListRegion;
using SMath.Control;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace Tests
{
	public class CheckBoxListTests
	{
		/// <summary>
		/// Host and plug-in are static, so every test shares them; Single fails the class's setup
		/// unless exactly one custom-region plug-in is loaded from the base directory.
		/// </summary>
		static readonly Worksheet.Host host = new Worksheet.Host(AppDomain.CurrentDomain.BaseDirectory);
		static readonly IPluginCustomRegion plugin = host.PluginsOf<IPluginCustomRegion>().Single();
		/// <summary>
		/// Six elements, then the counts of rows and columns: three rows (1.23456,"a"), (2,"b") and
		/// (3,"c"). Column 1 gives the number items and column 2 the strings, as the tests below
		/// expect.
		/// </summary>
		const string Matrix = "mat(1.23456,\"a\",2,\"b\",3,\"c\",3,2)";

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own empty document
		/// while all of them share host.
		/// </summary>
		readonly Document document = new Document();
		MathRegion result;

		/// <summary>A worksheet with M, a CheckBoxList named sel reading M (one item a row), and sel= below it.</summary>
		CheckBoxList Sheet(string matrix = Matrix, string name = "sel")
		{
			host.InsertMath(document, "M:" + matrix, new Point(9, 9));
			// The first child of the plug-in's first menu button is the CheckBoxList entry, as
			// RegistrationTests checks; the list is placed below M at (9, 40).
			var list = (CheckBoxList)host.RunMenu(plugin, plugin.GetMenuItems(host.Session)[0].Children[0], document, new Point(9, 40));
			list.Terms = Converter.ToTerms(name);
			list.DefaultSplit = 1;
			result = host.InsertMath(document, name + "=", new Point(9, 400));
			// M is evaluated before the list is pointed at it; the second evaluation then fills
			// the list from M and passes its output to sel=.
			document.Evaluate();
			list.SelectedItemName = "M";
			document.Evaluate();
			return list;
		}

		string Result { get { return Converter.ToStringStandard(result.Terms); } }

		static string[] Items(CheckBoxList list) { return list.ListValues.Select(Converter.ToStringStandard).ToArray(); }

		/// <summary>As the host does: the mouse in the region's coordinates, then the evaluation asked for.</summary>
		void Click(RegionBase region, int x, int y)
		{
			var e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
			region.OnMouseDown(e);
			region.OnMouseUp(e);
			// Evaluates only when the region asked for it, as MainForm does after a mouse event.
			if (document.EvaluationPending) document.Evaluate();
		}

		/// <summary>A single click: first the double-click time runs out, as between a user's clicks.</summary>
		void ClickItem(CheckBoxList list, int item)
		{
			// Waiting out the double-click time keeps this click from pairing with the one before
			// into a double-click; DoEvents lets queued window messages run first.
			System.Threading.Thread.Sleep(SystemInformation.DoubleClickTime + 50);
			Application.DoEvents();
			// Items sit 30 pixels apart from y = 21 at x = 20: item 1 is clicked at y 21, item 2
			// at 51 and item 3 at 81.
			Click(list, 20, 21 + 30 * (item - 1));
		}

		[Fact]
		public void ListsTheInputColumnOfAMatrixOfTheWorksheet()
		{
			CheckBoxList list = Sheet();
			Assert.Equal(new[] { "M" }, list.AvailableItems);
			Assert.Equal(new[] { "1.23456", "2", "3" }, Items(list));
			// With nothing ticked, the default output is a 0/1 column with one row per item.
			Assert.Equal("sel=mat(0,0,0,3,1)", Result);
		}

		[Fact]
		public void TicksDefineTheVariableInEachOutput()
		{
			CheckBoxList list = Sheet();
			ClickItem(list, 2);
			Assert.Equal("sel=mat(0,1,0,3,1)", Result);
			ClickItem(list, 3);
			// After item 3 is ticked too, Indices gives the 1-based numbers of the ticked items, 2
			// and 3, as a 2 by 1 column.
			list.Output = CheckBoxList.OutputChoiches.Indices;
			document.Evaluate();
			Assert.Equal("sel=mat(2,3,2,1)", Result);
			list.Output = CheckBoxList.OutputChoiches.Rows;
			document.Evaluate();
			// Rows gives each ticked row of M whole, while Elements below gives only "b" and "c",
			// the second-column values of those rows.
			Assert.Equal("sel=mat(mat(2,\"b\",1,2),mat(3,\"c\",1,2),2,1)", Result);
			list.Output = CheckBoxList.OutputChoiches.Elements;
			document.Evaluate();
			Assert.Equal("sel=mat(\"b\",\"c\",2,1)", Result);
			ClickItem(list, 2);
			ClickItem(list, 3);
			// Once both ticks are cleared, the Elements, Indices and Rows outputs all give the
			// scalar 0.
			Assert.Equal("sel=0", Result);
			foreach (var output in new[] { CheckBoxList.OutputChoiches.Indices, CheckBoxList.OutputChoiches.Rows })
			{
				list.Output = output;
				document.Evaluate();
				Assert.Equal("sel=0", Result);
			}
		}

		[Fact]
		public void ShowsErrorsForABadNameAndAMissingColumn()
		{
			CheckBoxList list = Sheet();
			list.Output = CheckBoxList.OutputChoiches.Elements;
			// M has only two columns, so asking Elements from column 3 gives this error after the
			// next click.
			list.OutputColumn = 3;
			ClickItem(list, 1);
			Assert.Equal("Column 3 not found.", list.ErrorText);
			list.Terms = Converter.ToTerms("sel+");
			document.Evaluate();
			Assert.Equal(new MathException(Errors.InvalidSyntax).Message, list.ErrorText);
			// A name that is a number gives the Change error, yet the items read from M stay as
			// they were.
			list.Terms = Converter.ToTerms("2");
			document.Evaluate();
			Assert.Equal(new MathException(Errors.Change).Message, list.ErrorText);
			Assert.Equal(new[] { "1.23456", "2", "3" }, Items(list));
		}

		[Fact]
		public void DoubleClickOpensTheSettingsKeptOnOkAndRestoredOnCancel()
		{
			CheckBoxList list = Sheet();
			ClickItem(list, 2);
			Bitmap checkMark = list.DrawToBitmap(Color.White, false);
			// Armed before the double-click, so its timer fires inside the settings dialog's modal
			// loop; index 0 of comboBox201 is what the next assertion reads as the Square mark.
			Dialogs.Answer<FormSettings>("OK", f => Dialogs.Find<ComboBox>(f, "comboBox201").SelectedIndex = 0);
			ClickItem(list, 1);
			// This second click, right after ClickItem's, makes the double-click that opens the
			// settings.
			Click(list, 20, 21);
			Assert.Equal(CheckBoxListCanvas.MarkType.Square, list.CheckedMarks);
			// Pressing OK leaves one undo step named after the dialog, and the repainted tick
			// differs from the one captured before.
			Assert.Contains("Control's Settings", document.History.Steps);
			Assert.NotEqual(Pixels(checkMark), Pixels(list.DrawToBitmap(Color.White, false)));

			Size size = list.Size;
			string preview = null;
			// Evaluating while the dialog is still open already shows the item with two places,
			// which preview keeps. If a control is not found, Answer only prints the error and
			// still presses Cancel, so preview stays null.
			Dialogs.Answer<FormSettings>("Cancel", f =>
			{
				Dialogs.Find<ComboBox>(f, "comboBox202").SelectedIndex = 0;
				Dialogs.Find<NumericUpDown>(f, "numericUpDown201").Value = 0;
				Dialogs.Find<NumericUpDown>(f, "numericUpDown301").Value = 2;
				document.Evaluate();
				preview = Items(list)[0];
				Dialogs.Find<NumericUpDown>(f, "numericUpDown101").Value = 2;
				Dialogs.Find<ComboBox>(f, "comboBox102").SelectedIndex = 1;
				document.Evaluate();
			});
			ClickItem(list, 1);
			Click(list, 20, 21);
			Assert.Equal("1.23", preview);
			// After Cancel, every value is back to what it was before the dialog: Vertical layout,
			// split 1, 15 places, the number column and the Default output.
			Assert.Equal(new object[] { Orientation.Vertical, 1, 15, "1.23456", 1, CheckBoxList.OutputChoiches.Default },
				new object[] { list.Layout, list.DefaultSplit, list.NumDecimalPlaces, Items(list)[0], list.InputColumn, list.Output });
			Assert.Equal(size, list.Size);
		}

		static string Pixels(Bitmap bitmap)
		{
			using (var stream = new MemoryStream())
			{
				// Bitmaps compare as Base64 of their BMP bytes, so two renderings are equal only
				// if every byte matches.
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
				return Convert.ToBase64String(stream.ToArray());
			}
		}

		[Fact]
		public void ContextMenuChecksAllNoneAndInverts()
		{
			CheckBoxList list = Sheet();
			ClickItem(list, 2);
			MenuButton[] menu = host.ContextMenu(list);
			Assert.Equal(new[] { "Check all", "Check none", "Invert selection" }, menu.Select(b => b.Text));
			// From ticks 0,1,0: Invert (index 2) gives 1,0,1, Check all (0) gives 1,1,1 and Check
			// none (1) gives 0,0,0.
			foreach (var step in new[] { Tuple.Create(2, "sel=mat(1,0,1,3,1)"), Tuple.Create(0, "sel=mat(1,1,1,3,1)"), Tuple.Create(1, "sel=mat(0,0,0,3,1)") })
			{
				menu[step.Item1].Handler(new MenuButtonArgs(host.Session) { CurrentRegion = list });
				// The handlers only mark the document as needing evaluation; sel= changes once the
				// test evaluates.
				Assert.True(document.EvaluationPending);
				document.Evaluate();
				Assert.Equal(step.Item2, Result);
			}
		}

		[Fact]
		public void SavesAndReopensWithTheWorksheetAndCopies()
		{
			CheckBoxList list = Sheet();
			list.InputColumn = 2;
			list.Output = CheckBoxList.OutputChoiches.Indices;
			list.CheckedMarks = CheckBoxListCanvas.MarkType.BallotX;
			list.NumDecimalPlaces = 3;
			document.Evaluate();
			ClickItem(list, 3);
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
			host.Save(document, path);
			string title;
			Document reopened = host.Open(path, out title);
			// The copy is added to the reopened document, so the loop below checks it along with
			// the loaded list.
			var copy = (CheckBoxList)host.Copy(reopened, reopened.Regions.OfType<CheckBoxList>().Single(), new Point(9, 500));
			foreach (CheckBoxList loaded in reopened.Regions.OfType<CheckBoxList>())
			{
				Assert.Equal(new[] { "\"a\"", "\"b\"", "\"c\"" }, Items(loaded));
				Assert.Equal(new[] { 3 }, loaded.CheckedIndices);
				Assert.Equal(new object[] { "sel", "M", 2, CheckBoxList.OutputChoiches.Indices, CheckBoxListCanvas.MarkType.BallotX, 3, 1 },
					new object[] { loaded.Terms[0].Text, loaded.SelectedItemName, loaded.InputColumn, loaded.Output, loaded.CheckedMarks, loaded.NumDecimalPlaces, loaded.SplitEvery });
			}
			// Indices output with only item 3 ticked is a 1 by 1 matrix.
			Assert.Equal("sel=mat(3,1,1)", Converter.ToStringStandard(reopened.Regions.OfType<MathRegion>().Last().Terms));
			// The copy's ticks are its own: adding one leaves the first list with only item 3.
			copy.CheckedIndices.Add(1);
			Assert.Equal(new[] { 3 }, reopened.Regions.OfType<CheckBoxList>().First().CheckedIndices);
		}

		[Fact]
		public void ViewerShowsRealCheckBoxesThatChangeTheVariable()
		{
			CheckBoxList list = Sheet();
			list.InputColumn = 2;
			document.Evaluate();
			ClickItem(list, 1);
			var control = new Panel();
			bool showOrdinal = false;
			// CreateControlContent returns true and fills control; description settings made
			// afterwards reach the group box through UpdateLayout.
			Assert.True(list.CreateControlContent(control, ref showOrdinal));
			list.ShowDescription = true;
			list.DescriptionText = "Pick";
			list.UpdateLayout();
			var box = (GroupBox)control.Controls[0];
			Assert.Equal("Pick", box.Text);
			CheckBox[] boxes = Dialogs.All(control).OfType<CheckBox>().ToArray();
			// Strings lose their quotes on the check boxes, and only item 1, ticked by the click,
			// starts checked.
			Assert.Equal(new[] { "a", "b", "c" }, boxes.Select(b => b.Text));
			Assert.Equal(new[] { true, false, false }, boxes.Select(b => b.Checked));
			// Checking a box in the viewer ticks item 3 of the region, seen after evaluation as
			// 1,0,1.
			boxes[2].Checked = true;
			document.Evaluate();
			Assert.Equal("sel=mat(1,0,1,3,1)", Result);
		}
	
		[Fact]
		public void SetDataWalksTheInputColumnAndClearsTicksOnlyWhenTheCountChanges()
		{
			CheckBoxList list = Sheet();
			ClickItem(list, 2);
			// Switching to column 2 keeps the tick on item 2, since the item count stays at three.
			list.InputColumn = 2;
			document.Evaluate();
			Assert.Equal(new[] { "\"a\"", "\"b\"", "\"c\"" }, Items(list));
			Assert.Equal(new[] { 2 }, list.CheckedIndices);
			// M has no column 5; the expected items show the list reading column 1 instead.
			list.InputColumn = 5;
			document.Evaluate();
			Assert.Equal(new[] { "1.23456", "2", "3" }, Items(list));
			// Redefining M with two rows through the region's command changes the item count,
			// which clears the ticks; SplitEvery is then 1.
			document.Regions.OfType<MathRegion>().First().OnCommandSend(Converter.ToTerms("M:mat(1,2,2,1)"));
			document.Evaluate();
			Assert.Equal(new[] { "1", "2" }, Items(list));
			Assert.Empty(list.CheckedIndices);
			Assert.Equal(1, list.SplitEvery);
		}

		[Fact]
		public void NumbersFollowTheNumericSettings()
		{
			CheckBoxList list = Sheet("mat(1234.5678,0.000012,2,3,1)");
			// Each case gives optimization, decimal places, exponential threshold, significant
			// figures, trailing zeros and the expected items. With 2 places, 0.000012 shows as 0.
			// A threshold of 3 with trailing zeros gives 1.235*10^3. Three significant figures
			// give 1230. Symbolic shows the numbers as written.
			var cases = new[]
			{
				Tuple.Create(OptimizationType.Numeric, 2, 15, 0, false, new[] { "1234.57", "0", "2" }),
				Tuple.Create(OptimizationType.Numeric, 3, 3, 0, true, new[] { "1.235*10^3", "1.200*10^(-5)", "2.000" }),
				Tuple.Create(OptimizationType.Numeric, 2, 15, 3, false, new[] { "1230", "0.000012", "2" }),
				Tuple.Create(OptimizationType.Symbolic, 2, 15, 0, false, new[] { "1234.5678", "0.000012", "2" }),
			};
			foreach (var c in cases)
			{
				list.NumOptimization = c.Item1;
				list.NumDecimalPlaces = c.Item2;
				list.NumExponentialThreshold = c.Item3;
				list.NumSignificantFigures = c.Item4;
				list.NumTrailingZeros = c.Item5;
				document.Evaluate();
				Assert.Equal(c.Item6, Items(list));
			}
		}

		[Fact]
		public void ClicksMapToItemsBySplitAndLayout()
		{
			CheckBoxList list = Sheet("mat(1,2,3,4,5,5,1)");
			list.DefaultSplit = 2;
			list.SplitEvery = 2;
			list.UpdateSize();
			// An x inside the second column, measured once at the Vertical layout with two items
			// per line.
			int column = list.Size.Width / 2 + 10;
			// Each case gives layout, x, y and the expected item (0 for none). Vertical fills
			// lines of two, row by row (1 2 / 3 4 / 5), so (column, 51) is 4, (20, 81) is 5 and
			// (column, 81) is empty. Horizontal puts item 2 under item 1, at (20, 51).
			foreach (var c in new[] { Tuple.Create(Orientation.Vertical, column, 51, 4), Tuple.Create(Orientation.Vertical, 20, 81, 5), Tuple.Create(Orientation.Horizontal, 20, 51, 2), Tuple.Create(Orientation.Vertical, column, 81, 0) })
			{
				list.Layout = c.Item1;
				list.UpdateSize();
				list.CheckedIndices.Clear();
				System.Threading.Thread.Sleep(SystemInformation.DoubleClickTime + 50);
				Application.DoEvents();
				Click(list, c.Item2, c.Item3);
				// Where drops the 0, so an empty cell expects no tick at all.
				Assert.Equal(new[] { c.Item4 }.Where(i => i > 0), list.CheckedIndices);
			}
		}

		[Fact]
		public void FromXmlWithoutMarkTypeKeepsTheMarks()
		{
			CheckBoxList list = Sheet();
			// No mark-type attribute is given; split is 0, and the first of the two li items is
			// checked.
			var xml = "<checkboxlist input=\"M\" inputColumn=\"1\" output=\"Default\" outputColumn=\"2\" font=\"Arial, 10pt\" layout=\"Horizontal\" split=\"0\""
				+ " optimization=\"Numeric\" decimalPlaces=\"4\" exponentialThreshold=\"15\" significantFigures=\"0\" fractions=\"Off\" trailingZeros=\"false\" overrideDP=\"true\">"
				+ "\n<ul>\n<li checked=\"true\">7</li>\n<li checked=\"false\">8</li>\n</ul>\n<name>picked</name>\n</checkboxlist>";
			list.CheckedMarks = CheckBoxListCanvas.MarkType.CossX;
			list.CheckedIndices.Clear();
			using (var reader = new System.Xml.XmlTextReader(new StringReader(xml)))
			{
				reader.MoveToContent();
				list.FromXml(reader, new FileParsingContext());
			}
			// Marks set before reading survive when the XML names none.
			Assert.Equal(CheckBoxListCanvas.MarkType.CossX, list.CheckedMarks);
			// split 0 still gives SplitEvery 2 for the two items, and the checked li is item 1.
			Assert.Equal(new object[] { "picked", Orientation.Horizontal, 2, 4, 1 }, new object[] { list.Terms[0].Text, list.Layout, list.SplitEvery, list.NumDecimalPlaces, list.CheckedIndices.Single() });
			Assert.Equal(new[] { "7", "8" }, Items(list));
		}
	}
}
