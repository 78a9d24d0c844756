using System;
using System.Drawing;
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
		static readonly Worksheet.Host host = new Worksheet.Host(AppDomain.CurrentDomain.BaseDirectory);

		Document document = new Document();

		/// <summary>A worksheet with M, a CheckBoxList named sel reading M, and sel= below it.</summary>
		CheckBoxList Sheet(string matrix, out MathRegion result)
		{
			host.InsertMath(document, "M:" + matrix, new Point(9, 9));
			var plugin = host.PluginsOf<IPluginCustomRegion>().Single();
			var list = (CheckBoxList)host.RunMenu(plugin, plugin.GetMenuItems(host.Session)[0].Children[0], document, new Point(9, 40));
			list.Terms = Converter.ToTerms("sel");
			result = host.InsertMath(document, "sel=", new Point(9, 400));
			document.Evaluate();
			list.SelectedItemName = "M";
			document.Evaluate();
			return list;
		}

		static string Text(MathRegion region) { return Converter.ToStringStandard(region.Terms); }

		[Fact]
		public void ListsTheInputColumnOfAMatrixOfTheWorksheet()
		{
			MathRegion result;
			CheckBoxList list = Sheet("mat(1.23456,\"a\",2,\"b\",3,\"c\",3,2)", out result);
			Assert.Equal(new[] { "M" }, list.AvailableItems);
			Assert.Equal(new[] { "1.23456", "2", "3" }, list.ListValues.Select(Converter.ToStringStandard));
			Assert.Equal("sel=mat(0,0,0,3,1)", Text(result));
		}
	}
}
