// Stand-in for the host program: one worksheet window that paints the regions, hands them the
// mouse, shows the plug-ins' menus and evaluates the sheet whenever a region asks.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SMath.Control;
using SMath.Manager;

namespace Worksheet
{
	public class MainForm : Form
	{
		readonly Host host;
		readonly Sheet sheet = new Sheet();
		readonly ToolStripMenuItem insertMenu = new ToolStripMenuItem("Insert");
		Document document;
		/// <summary>How many evaluations the document has asked for.</summary>
		int requests;

		public MainForm(Host host, string path)
		{
			this.host = host;
			Text = "Worksheet";
			Size = new Size(800, 600);
			var menu = new MenuStrip();
			var file = new ToolStripMenuItem("File");
			file.DropDownItems.Add("Open...", null, (s, e) => Ask(new OpenFileDialog(), Open));
			file.DropDownItems.Add("Save As...", null, (s, e) => Ask(new SaveFileDialog(), p => host.Save(document, p)));
			insertMenu.DropDownItems.Add("Math...", null, (s, e) => InsertMath());
			foreach (IPluginCustomRegion plugin in host.PluginsOf<IPluginCustomRegion>())
				foreach (MenuButton button in plugin.GetMenuItems(host.Session))
					insertMenu.DropDownItems.Add(MenuItem(plugin, button));
			var view = new ToolStripMenuItem("View");
			view.DropDownItems.Add("As form", null, (s, e) => ShowViewer());
			menu.Items.AddRange(new ToolStripItem[] { file, insertMenu, view });
			sheet.Dock = DockStyle.Fill;
			sheet.MouseDown += (s, e) => SheetMouse(e, true);
			sheet.MouseUp += (s, e) => SheetMouse(e, false);
			sheet.Paint += SheetPaint;
			Controls.Add(sheet);
			Controls.Add(menu);
			MainMenuStrip = menu;
			SetDocument(new Document(), "Worksheet");
			if (path != null) Open(path);
		}

		void Ask(FileDialog dialog, Action<string> action)
		{
			dialog.Filter = string.Join("|", new[] { "Worksheets|*.xml" }.Concat(host.PluginsOf<IPluginHandleFileTypes>().SelectMany(p => p.FileTypesHandled)
				.Select(f => f.Description + "|" + string.Join(";", f.Extensions.Select(x => "*" + x)))));
			if (dialog.ShowDialog() == DialogResult.OK) action(dialog.FileName);
		}

		void Open(string path)
		{
			string title;
			Document opened = host.Open(path, out title);
			if (opened != null) SetDocument(opened, title);
		}

		void SetDocument(Document opened, string title)
		{
			document = opened;
			Text = title;
			document.Changed += (s, e) => sheet.Invalidate();
			document.EvaluationRequested += (s, e) => { requests++; BeginInvoke(new Action(() => { if (document.EvaluationPending) document.Evaluate(); })); };
			sheet.Invalidate();
		}

		ToolStripMenuItem MenuItem(IPluginCustomRegion plugin, MenuButton button)
		{
			var item = new ToolStripMenuItem(button.Text, button.Icon);
			foreach (MenuButton child in button.Children) item.DropDownItems.Add(MenuItem(plugin, child));
			if (button.Handler != null)
				item.Click += (s, e) =>
				{
					RegionBase region = host.RunMenu(plugin, button, document, Host.Below(document));
					var name = region == null ? null : region.GetType().GetProperty("Terms");
					string text = name == null ? null : InputBox.Ask("Name", "Name of the new region:");
					if (text != null) name.SetValue(region, Converter.ToTerms(text), null);
					document.Evaluate();
				};
			return item;
		}

		void InsertMath()
		{
			string text = InputBox.Ask("Math", "Expression, such as M:mat(1,2,3,3,1) or sel=");
			if (string.IsNullOrEmpty(text)) return;
			host.InsertMath(document, text, Host.Below(document));
			document.Evaluate();
		}

		void ShowViewer()
		{
			var viewer = new Form { Text = "Viewer", Size = new Size(400, 400) };
			var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
			foreach (IRegionForViewer region in document.Regions.OfType<IRegionForViewer>())
			{
				var control = new Panel { Width = 300 };
				bool showOrdinal = false;
				region.CreateControlContent(control, ref showOrdinal);
				region.UpdateLayout();
				panel.Controls.Add(control);
			}
			viewer.Controls.Add(panel);
			viewer.Show(this);
		}

		void SheetPaint(object sender, PaintEventArgs e)
		{
			var regions = new RegionsEnumerator(document.Regions) { FilterInvisible = true };
			while (regions.MoveNext())
				regions.Current.OnPaint(new PaintEventArgs(e.Graphics, new Rectangle(regions.Current.Location, regions.Current.Size)));
		}

		/// <summary>Hands the mouse to the region under it, in that region's coordinates.</summary>
		void SheetMouse(MouseEventArgs e, bool down)
		{
			RegionBase hit = null;
			var regions = new RegionsEnumerator(document.Regions) { FilterInvisible = true };
			while (regions.MoveNext())
			{
				regions.Current.Focused = false;
				if (new Rectangle(regions.Current.Location, regions.Current.Size).Contains(e.Location)) hit = regions.Current;
			}
			if (hit == null) { sheet.Invalidate(); return; }
			int before = requests;
			hit.Focused = true;
			var local = new MouseEventArgs(e.Button, e.Clicks, e.X - hit.Location.X, e.Y - hit.Location.Y, e.Delta);
			if (e.Button == MouseButtons.Right && down)
				ShowContextMenu(hit, e.Location);
			else if (down)
			{
				var area = hit as AreaRegion;
				if (area != null && area.Top) area.Collapsed = !area.Collapsed;
				hit.OnMouseDown(local);
			}
			else hit.OnMouseUp(local);
			// A request made during the event is served after it, even if a dialog's loop already served it.
			if (document.EvaluationPending || requests != before) document.Evaluate();
			sheet.Invalidate();
		}

		void ShowContextMenu(RegionBase region, Point location)
		{
			var menu = new ContextMenuStrip();
			foreach (MenuButton button in host.ContextMenu(region))
			{
				MenuButton chosen = button;
				menu.Items.Add(button.Text, button.Icon, (s, e) =>
				{
					chosen.Handler(new MenuButtonArgs(host.Session) { CurrentRegion = region });
					if (document.EvaluationPending) document.Evaluate();
				});
			}
			menu.Items.Add("Copy", null, (s, e) => { host.Copy(document, region, Host.Below(document)); document.Evaluate(); });
			menu.Show(sheet, location);
		}

		class Sheet : Panel
		{
			public Sheet()
			{
				DoubleBuffered = true;
				BackColor = Color.White;
			}
		}
	}

	static class InputBox
	{
		public static string Ask(string title, string prompt)
		{
			using (var form = new Form { Text = title, Size = new Size(360, 130), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
			{
				var label = new Label { Text = prompt, Location = new Point(8, 8), AutoSize = true };
				var box = new TextBox { Location = new Point(8, 30), Width = 330 };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(182, 60) };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(262, 60) };
				form.Controls.AddRange(new System.Windows.Forms.Control[] { label, box, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				return form.ShowDialog() == DialogResult.OK ? box.Text : null;
			}
		}
	}
}
