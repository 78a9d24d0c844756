// Stand-in for the host program: finds the plug-ins beside it, opens and saves worksheets through
// them or as its own .xml, and creates the regions that the plug-ins' menus and files ask for.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using SMath.Control;
using SMath.Manager;

namespace Worksheet
{
	public class Host
	{
		public List<IPlugin> Plugins { get; private set; }
		public SessionProfile Session { get; private set; }

		/// <summary>The plug-in that made each custom region, for its tag and context menu.</summary>
		readonly Dictionary<RegionBase, IPluginCustomRegion> owners = new Dictionary<RegionBase, IPluginCustomRegion>();

		public Host(string pluginsFolder)
		{
			Session = new SessionProfile();
			Plugins = new List<IPlugin>();
			foreach (string file in Directory.GetFiles(pluginsFolder, "*.dll"))
			{
				Type[] types;
				try { types = Assembly.LoadFrom(file).GetTypes(); }
				catch (Exception) { continue; }
				foreach (Type type in types.Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
				{
					var plugin = (IPlugin)Activator.CreateInstance(type);
					plugin.Initialize();
					Plugins.Add(plugin);
				}
			}
		}

		public IEnumerable<T> PluginsOf<T>() { return Plugins.OfType<T>(); }

		T FileHandler<T>(string extension, FileBehavior behavior) where T : IPluginHandleFileTypes
		{
			return PluginsOf<T>().FirstOrDefault(p => p.FileTypesHandled.Any(f => (f.Behavior & behavior) != 0 && f.Extensions.Contains(extension)));
		}

		/// <summary>Opens a worksheet; null when the plug-in opened nothing (for example on Cancel).</summary>
		public Document Open(string path, out string title)
		{
			string extension = Path.GetExtension(path).ToLowerInvariant();
			var document = new Document();
			title = Path.GetFileName(path);
			if (extension == ".xml")
				ReadXml(document, path);
			else
			{
				var plugin = FileHandler<IPluginOpenFileTypes>(extension, FileBehavior.Opening);
				if (plugin == null) throw new NotSupportedException("No plug-in opens " + extension + " files.");
				var regions = new List<RegionBase>();
				var context = new FileContext(extension);
				using (Stream stream = File.OpenRead(path))
					if (!plugin.OpenFileType(stream, regions, context)) return null;
				foreach (RegionBase region in regions) document.Add(region);
				WorksheetInfo info;
				if (context.MetaData.TryGetValue(GlobalParams.CurLang3Letter, out info) && !string.IsNullOrEmpty(info.Title)) title = info.Title;
			}
			document.Evaluate();
			return document;
		}

		public void Save(Document document, string path)
		{
			string extension = Path.GetExtension(path).ToLowerInvariant();
			if (extension == ".xml")
			{
				WriteXml(document, path);
				return;
			}
			var plugin = FileHandler<IPluginSaveFileTypes>(extension, FileBehavior.Saving);
			if (plugin == null) throw new NotSupportedException("No plug-in saves " + extension + " files.");
			using (Stream stream = File.Create(path))
				plugin.SaveFileType(stream, new RegionsEnumerator(document.Regions), new FileContext(extension));
		}

		/// <summary>Runs a plug-in's menu entry and keeps the region its handler made, at the given place.</summary>
		public RegionBase RunMenu(IPluginCustomRegion plugin, MenuButton button, Document document, Point location)
		{
			var args = new MenuButtonArgs(Session);
			button.Handler(args);
			if (args.CurrentRegion == null) return null;
			owners[args.CurrentRegion] = plugin;
			args.CurrentRegion.Location = location;
			document.Add(args.CurrentRegion);
			return args.CurrentRegion;
		}

		public MathRegion InsertMath(Document document, string text, Point location)
		{
			var math = new MathRegion(Session);
			math.OnCommandSend(Converter.ToTerms(text));
			math.Location = location;
			document.Add(math);
			return math;
		}

		/// <summary>Where the next region goes: below all the others.</summary>
		public static Point Below(Document document)
		{
			int bottom = document.Regions.Count == 0 ? 0 : document.Regions.Max(r => r.Location.Y + r.Size.Height);
			return new Point(GlobalParams.CanvasGridSize, GlobalParams.Grider(bottom + GlobalParams.CanvasGridSize));
		}

		public MenuButton[] ContextMenu(RegionBase region)
		{
			IPluginCustomRegion plugin;
			return owners.TryGetValue(region, out plugin) ? plugin.GetContextMenuItems(new MenuContext(region)) : new MenuButton[0];
		}

		public RegionBase Copy(Document document, RegionBase region, Point location)
		{
			RegionBase copy = region.Clone();
			IPluginCustomRegion plugin;
			if (owners.TryGetValue(region, out plugin)) owners[copy] = plugin;
			copy.Location = location;
			document.Add(copy);
			return copy;
		}

		string TagOf(RegionBase region)
		{
			IPluginCustomRegion plugin;
			if (owners.TryGetValue(region, out plugin)) return plugin.TagName;
			return region is MathRegion ? "math" : region is TextRegion ? "text" : region is AreaRegion ? "area" : null;
		}

		RegionBase Create(string tag)
		{
			switch (tag)
			{
				case "math": return new MathRegion(Session);
				case "text": return new TextRegion();
				case "area": return new AreaRegion();
			}
			var plugin = PluginsOf<IPluginCustomRegion>().FirstOrDefault(p => p.TagName == tag);
			if (plugin == null) return null;
			RegionBase region = plugin.CreateNew(Session);
			owners[region] = plugin;
			return region;
		}

		void WriteXml(Document document, string path)
		{
			using (var writer = new XmlTextWriter(path, System.Text.Encoding.UTF8))
			{
				writer.Formatting = Formatting.Indented;
				writer.WriteStartElement("worksheet");
				foreach (RegionBase region in document.Regions)
				{
					string tag = TagOf(region);
					if (tag == null) continue;
					writer.WriteStartElement(tag);
					writer.WriteAttributeString("left", region.Location.X.ToString());
					writer.WriteAttributeString("top", region.Location.Y.ToString());
					region.ToXml(writer, new FileParsingContext());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		void ReadXml(Document document, string path)
		{
			using (var reader = new XmlTextReader(path))
			{
				reader.MoveToContent();
				reader.Read();
				while (!reader.EOF)
				{
					if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
					RegionBase region = Create(reader.Name);
					// Each region reads from a reader of its own element, wherever it stops.
					using (var own = new XmlTextReader(new StringReader(reader.ReadOuterXml())))
					{
						own.MoveToContent();
						if (region == null) continue;
						region.Location = new Point(int.Parse(own.GetAttribute("left")), int.Parse(own.GetAttribute("top")));
						region.FromXml(own, new FileParsingContext());
					}
					region.PrePainter();
					document.Add(region);
				}
			}
		}
	}
}
