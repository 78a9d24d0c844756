namespace ExcelFileType {
	partial class Options {
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.cbWorksheets = new System.Windows.Forms.ComboBox();
			this.cbUnits = new System.Windows.Forms.CheckBox();
			this.cbDescriptions = new System.Windows.Forms.CheckBox();
			this.cbCollapsedArea = new System.Windows.Forms.CheckBox();
			this.cbWorksheetTitle = new System.Windows.Forms.CheckBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 21);
			this.label1.Text = "Worksheet";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbWorksheets
			// 
			this.cbWorksheets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbWorksheets.Location = new System.Drawing.Point(112, 8);
			this.cbWorksheets.Name = "cbWorksheets";
			this.cbWorksheets.Size = new System.Drawing.Size(224, 21);
			this.cbWorksheets.TabIndex = 1;
			// 
			// cbUnits
			// 
			this.cbUnits.Location = new System.Drawing.Point(8, 40);
			this.cbUnits.Name = "cbUnits";
			this.cbUnits.Size = new System.Drawing.Size(328, 20);
			this.cbUnits.TabIndex = 2;
			this.cbUnits.Text = "Read a string right of a value as its unit";
			// 
			// cbDescriptions
			// 
			this.cbDescriptions.Location = new System.Drawing.Point(8, 64);
			this.cbDescriptions.Name = "cbDescriptions";
			this.cbDescriptions.Size = new System.Drawing.Size(328, 20);
			this.cbDescriptions.TabIndex = 3;
			this.cbDescriptions.Text = "Use a string left of a value as its description";
			// 
			// cbCollapsedArea
			// 
			this.cbCollapsedArea.Location = new System.Drawing.Point(8, 88);
			this.cbCollapsedArea.Name = "cbCollapsedArea";
			this.cbCollapsedArea.Size = new System.Drawing.Size(328, 20);
			this.cbCollapsedArea.TabIndex = 4;
			this.cbCollapsedArea.Text = "Move the formulas into a collapsed area";
			// 
			// cbWorksheetTitle
			// 
			this.cbWorksheetTitle.Location = new System.Drawing.Point(8, 112);
			this.cbWorksheetTitle.Name = "cbWorksheetTitle";
			this.cbWorksheetTitle.Size = new System.Drawing.Size(328, 20);
			this.cbWorksheetTitle.TabIndex = 5;
			this.cbWorksheetTitle.Text = "Use the first string as the worksheet\'s title";
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(180, 144);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 6;
			this.button1.Text = "OK";
			this.button1.UseVisualStyleBackColor = true;
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(260, 144);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.TabIndex = 7;
			this.button2.Text = "Cancel";
			this.button2.UseVisualStyleBackColor = true;
			// 
			// Options
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(344, 175);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cbWorksheets);
			this.Controls.Add(this.cbUnits);
			this.Controls.Add(this.cbDescriptions);
			this.Controls.Add(this.cbCollapsedArea);
			this.Controls.Add(this.cbWorksheetTitle);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.button2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Options";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Excel import options";
			this.ResumeLayout(false);
		}
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.ComboBox cbWorksheets;
		public System.Windows.Forms.CheckBox cbUnits;
		public System.Windows.Forms.CheckBox cbDescriptions;
		public System.Windows.Forms.CheckBox cbCollapsedArea;
		public System.Windows.Forms.CheckBox cbWorksheetTitle;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
	}
}
