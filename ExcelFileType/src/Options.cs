using System;
using System.Windows.Forms;

namespace ExcelFileType {
	
	/// <summary>
	/// The choices asked before a sheet is opened; ExcelFiles reads the controls after ShowDialog.
	/// </summary>
	public partial class Options : Form {
		
		public Options() {
			InitializeComponent();
		}
	}
}
