/*
 * A settings dialog that edits a CheckBoxList region live. The constructor keeps the given region
 * as the preview, stores a clone as a backup, and loads every control from the region. Each
 * control's change handler writes one value back onto the preview. Data and numeric-format changes
 * then re-evaluate the region through RequestForEvaluation, while style changes only redraw or
 * resize it.
 */
using System;
using System.Windows.Forms;
using SMath.Math;
using SMath.Manager;

namespace CheckBoxListRegion {
	
	public partial class FormSettings : Form {
		
		public CheckBoxList RegionPreview;
		public CheckBoxList RegionBackup;
		
		public FormSettings(CheckBoxList region) {
			InitializeComponent();
			RegionPreview = region;
			// The clone is taken before any control is loaded, because setting control values
			// below fires their change handlers, which write to and re-evaluate the preview
			// region.
			RegionBackup = (CheckBoxList)region.Clone();
			
			comboBox101.Items.AddRange(region.AvailableItems.ToArray());
			comboBox101.SelectedItem = region.SelectedItemName;
			// Casting enums to indices relies on the combo box items being listed in the same
			// order as the enum members.
			comboBox102.SelectedIndex = (int)region.Output;
			numericUpDown101.Value = region.InputColumn;
			numericUpDown102.Value = region.OutputColumn;
			// The output column picker and its label are shown only for the Elements output, which
			// picks the n-th element of each checked row.
			numericUpDown102.Visible = region.Output == CheckBoxList.OutputChoiches.Elements;
			label104.Visible = region.Output == CheckBoxList.OutputChoiches.Elements;
			
			comboBox201.SelectedIndex = (int)region.CheckedMarks;
			comboBox202.SelectedIndex = (int)region.Layout;
			numericUpDown201.Value = region.DefaultSplit;
			
			// Index 0 maps to Symbolic, and any other optimization maps to index 1.
			comboBox301.SelectedIndex = (region.NumOptimization == OptimizationType.Symbolic) ? 0 : 1;
			comboBox302.SelectedIndex = (int)region.NumFractions;
			numericUpDown301.Value = region.NumDecimalPlaces;
			numericUpDown302.Value = region.NumExponentialThreshold;
			numericUpDown303.Value = region.NumSignificantFigures;
			checkBox301.Checked = region.NumTrailingZeros;
			checkBox302.Checked = region.NumOverrideDP;
			// The numeric formatting controls are enabled only when index 1 (Numeric + Symbolic)
			// is selected.
			bool value = comboBox301.SelectedIndex == 1;
			numericUpDown301.Enabled = value;
			numericUpDown302.Enabled = value;
			numericUpDown303.Enabled = value;
			comboBox302.Enabled = value;
			checkBox301.Enabled = value;
			checkBox302.Enabled = value;
		}
		
		void ComboBox101SelectedIndexChanged(object sender, EventArgs e) {
			RegionPreview.SelectedItemName = comboBox101.SelectedItem.ToString();
			RequestForEvaluation();
		}
		void NumericUpDown101ValueChanged(object sender, EventArgs e) {
			RegionPreview.InputColumn = (int)numericUpDown101.Value;
			RequestForEvaluation();
		}
		
		void ComboBox102SelectedIndexChanged(object sender, EventArgs e) {
			RegionPreview.Output = (CheckBoxList.OutputChoiches)comboBox102.SelectedIndex;
			numericUpDown102.Visible = (RegionPreview.Output == CheckBoxList.OutputChoiches.Elements);
			label104.Visible = numericUpDown102.Visible;
			RequestForEvaluation();
		}
		void NumericUpDown102ValueChanged(object sender, EventArgs e) {
			RegionPreview.OutputColumn = (int)numericUpDown102.Value;
			RequestForEvaluation();
		}
		
		void ComboBox201SelectedIndexChanged(object sender, EventArgs e) {
			// Mark style only changes how the region is drawn, so it is repainted rather than
			// re-evaluated.
			RegionPreview.CheckedMarks = (CheckBoxListCanvas.MarkType)comboBox201.SelectedIndex;
			RegionPreview.Invalidate();
		}
		void ComboBox202SelectedIndexChanged(object sender, EventArgs e) {
			RegionPreview.Layout = (Orientation)comboBox202.SelectedIndex;
			RegionPreview.UpdateSize();
		}
		void NumericUpDown201ValueChanged(object sender, EventArgs e) {
			RegionPreview.DefaultSplit = (int)numericUpDown201.Value;
			// SplitEvery is capped at the list length, and 0 means a single run. With 5 values,
			// DefaultSplit 0 gives 5, 3 gives 3, and 8 gives 5.
			RegionPreview.SplitEvery = (RegionPreview.DefaultSplit == 0) ? RegionPreview.ListValues.Count : Math.Min(RegionPreview.DefaultSplit, RegionPreview.ListValues.Count);
			RegionPreview.UpdateSize();
		}
		void Button201Click(object sender, EventArgs e) {
			FontDialog dialog = new FontDialog();
			dialog.FontMustExist = true;
			dialog.Font = RegionPreview.TextFont;
			// The font is applied only when the dialog is confirmed, and the region is resized to
			// fit it.
			if (dialog.ShowDialog() == DialogResult.OK) {
				RegionPreview.TextFont = dialog.Font;
				RegionPreview.UpdateSize();
			}
			dialog.Dispose();
		}
		
		void ComboBox301SelectedIndexChanged(object sender, EventArgs e) {
			// This handler repeats the constructor's enabling rule so the formatting controls
			// follow the mode switch.
			RegionPreview.NumOptimization = (comboBox301.SelectedIndex == 0) ? OptimizationType.Symbolic : OptimizationType.Numeric;
			bool value = comboBox301.SelectedIndex == 1;
			numericUpDown301.Enabled = value;
			numericUpDown302.Enabled = value;
			numericUpDown303.Enabled = value;
			comboBox302.Enabled = value;
			checkBox301.Enabled = value;
			checkBox302.Enabled = value;
			RequestForEvaluation();
		}
		void ComboBox302SelectedIndexChanged(object sender, EventArgs e) {
			RegionPreview.NumFractions = (FractionsType)comboBox302.SelectedIndex;
			RequestForEvaluation();
		}
		void CheckBox301CheckedChanged(object sender, EventArgs e) {
			RegionPreview.NumTrailingZeros = checkBox301.Checked;
			RequestForEvaluation();
		}
		void CheckBox302CheckedChanged(object sender, EventArgs e) {
			RegionPreview.NumOverrideDP = checkBox302.Checked;
			RequestForEvaluation();
		}
		void NumericUpDown301ValueChanged(object sender, EventArgs e) {
			RegionPreview.NumDecimalPlaces = (int)numericUpDown301.Value;
			RequestForEvaluation();
		}
		void NumericUpDown302ValueChanged(object sender, EventArgs e) {
			RegionPreview.NumExponentialThreshold = (int)numericUpDown302.Value;
			RequestForEvaluation();
		}
		void NumericUpDown303ValueChanged(object sender, EventArgs e) {
			RegionPreview.NumSignificantFigures = (int)numericUpDown303.Value;
			RequestForEvaluation();
		}
		
		void RequestForEvaluation() {
			// Evaluation runs inside a history transaction from the parent, which the using block
			// disposes once evaluation returns.
			using (this.RegionPreview.Parent.History.CreateTransaction(false)) {
				RegionPreview.CallEvaluation();
			}
		}
	}
}
