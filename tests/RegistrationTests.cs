/*
 * Loads the plug-ins from the base directory and checks what each registers. The Excel plug-in,
 * with dependencies, is the only file-type handler, for .xls and .xlsx in both directions. The
 * region plug-in has tag checkboxlist and one Controls > CheckBoxList menu entry that creates a
 * CheckBoxList.
 */
using System.IO;
using System.Linq;
using CheckBoxListRegion;
using SMath.Manager;
using Xunit;

namespace Tests
{
	public class RegistrationTests
	{
		[Fact]
		public void BothPluginsRegisterFileTypesMenuAndTag()
		{
			var host = new Worksheet.Host(System.AppDomain.CurrentDomain.BaseDirectory);

			var excel = host.PluginsOf<IPluginHandleFileTypes>().Single();
			Assert.NotEmpty(((IPlugin)excel).Dependences);
			Assert.Equal(new[] { ".xls", ".xlsx" }, excel.FileTypesHandled.SelectMany(f => f.Extensions));
			Assert.All(excel.FileTypesHandled, f => Assert.Equal(FileBehavior.Opening | FileBehavior.Saving, f.Behavior));

			var region = host.PluginsOf<IPluginCustomRegion>().Single();
			Assert.Equal("checkboxlist", region.TagName);
			MenuButton controls = region.GetMenuItems(host.Session).Single();
			MenuButton item = controls.Children.Single();
			Assert.Equal("Controls > CheckBoxList", controls.Text + " > " + item.Text);
			Assert.NotNull(item.Icon);
			var document = new Document();
			Assert.IsType<CheckBoxList>(host.RunMenu(region, item, document, new System.Drawing.Point(9, 9)));
		}
	}
}
