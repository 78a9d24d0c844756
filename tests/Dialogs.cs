/*
 * A timer armed before the code that shows a modal dialog fires inside that dialog's own message
 * loop. It gives the first visible open form of type T to setup, whose errors are only printed,
 * then presses the button with that text. Tests run one at a time because they share these forms.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>Answers the next modal dialog of type T as a user would: sets its controls, then presses a button.</summary>
	static class Dialogs
	{
		public static void Answer<T>(string button, Action<T> setup = null) where T : Form
		{
			var timer = new Timer { Interval = 50 };
			timer.Tick += (sender, e) =>
			{
				T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
				if (form == null) return;
				timer.Stop();
				try { if (setup != null) setup(form); }
				catch (Exception ex) { Console.WriteLine(ex); }
				All(form).OfType<Button>().Single(b => b.Text == button).PerformClick();
			};
			timer.Start();
		}

		public static System.Collections.Generic.IEnumerable<Control> All(Control parent)
		{
			foreach (Control child in parent.Controls)
			{
				yield return child;
				foreach (Control inner in All(child)) yield return inner;
			}
		}

		public static TControl Find<TControl>(Form form, string name) where TControl : Control
		{
			return All(form).OfType<TControl>().Single(c => c.Name == name);
		}
	}
}
