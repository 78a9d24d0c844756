// Stand-in for the host program: the start. Loads the plug-ins beside it and shows one worksheet,
// opening the file given on the command line.
using System;
using System.IO;
using System.Windows.Forms;

namespace Worksheet
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			var host = new Host(Path.GetDirectoryName(typeof(Program).Assembly.Location));
			Application.Run(new MainForm(host, args.Length > 0 ? Path.GetFullPath(args[0]) : null));
		}
	}
}
