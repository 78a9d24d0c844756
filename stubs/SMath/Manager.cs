// Stand-in for the host program's API: the plug-in interfaces, menus, files, settings and the
// worksheet document that holds the regions, its history and its evaluation.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SMath.Control;
using SMath.Math;

namespace SMath.Manager
{
	public interface IPlugin : IDisposable
	{
		AssemblyInfo[] Dependences { get; }
		void Initialize();
	}

	public interface IPluginHandleFileTypes : IPlugin
	{
		FileType[] FileTypesHandled { get; }
	}

	public interface IPluginOpenFileTypes : IPluginHandleFileTypes
	{
		bool OpenFileType(Stream stream, List<RegionBase> controls, FileContext context);
	}

	public interface IPluginSaveFileTypes : IPluginHandleFileTypes
	{
		bool SaveFileType(Stream stream, RegionsEnumerator enumerator, FileContext context);
	}

	public interface IPluginCustomRegion : IPlugin
	{
		RegionBase CreateNew(SessionProfile sessionProfile);
		MenuButton[] GetMenuItems(SessionProfile sessionProfile);
		MenuButton[] GetContextMenuItems(MenuContext context);
		string TagName { get; }
		DragAndDropFileType[] DragAndDropFileTypes { get; }
		string[] SupportedClipboardFormats { get; }
	}

	public class AssemblyInfo
	{
		public string Title { get; private set; }
		public Version Version { get; private set; }
		public Guid Guid { get; private set; }

		public AssemblyInfo(string title, Version version, Guid guid)
		{
			Title = title;
			Version = version;
			Guid = guid;
		}
	}

	[Flags]
	public enum FileBehavior { Opening = 1, Saving = 2 }

	public class FileType
	{
		public string Description { get; private set; }
		public string[] Extensions { get; private set; }
		public FileBehavior Behavior { get; private set; }

		public FileType(string description, string[] extensions, FileBehavior behavior)
		{
			Description = description;
			Extensions = extensions;
			Behavior = behavior;
		}
	}

	public class DragAndDropFileType
	{
	}

	public enum MenuButtonBehavior { Command, Form }

	public delegate void MenuButtonHandler(MenuButtonArgs args);

	public class MenuButton
	{
		public string Text { get; private set; }
		public MenuButtonHandler Handler { get; private set; }
		public MenuButtonBehavior Behavior { get; set; }
		public Image Icon { get; set; }
		public List<MenuButton> Children { get; private set; }

		public MenuButton(string text) : this(text, null) { }

		public MenuButton(string text, MenuButtonHandler handler)
		{
			Text = text;
			Handler = handler;
			Children = new List<MenuButton>();
		}

		public void AppendChild(MenuButton child) { Children.Add(child); }
	}

	public class MenuButtonArgs
	{
		public SessionProfile SessionProfile { get; private set; }
		public RegionBase CurrentRegion { get; set; }

		public MenuButtonArgs(SessionProfile sessionProfile) { SessionProfile = sessionProfile; }
	}

	public class MenuContext
	{
		public List<RegionBase> CurrentRegions { get; private set; }

		public MenuContext(params RegionBase[] regions) { CurrentRegions = new List<RegionBase>(regions); }
	}

	public class SessionProfile
	{
	}

	public class FileParsingContext
	{
	}

	public class WorksheetInfo
	{
		public string Language { get; private set; }
		public string Title { get; set; }

		public WorksheetInfo(string language) { Language = language; }
	}

	public class FileContext
	{
		public string Extension { get; private set; }
		public Dictionary<string, WorksheetInfo> MetaData { get; private set; }

		public FileContext(string extension)
		{
			Extension = extension;
			MetaData = new Dictionary<string, WorksheetInfo>();
		}
	}

	/// <summary>Walks the regions in sheet order; with FilterInvisible, skips those inside a collapsed area.</summary>
	public class RegionsEnumerator
	{
		readonly List<RegionBase> regions;
		int index = -1;
		bool insideCollapsed;

		public bool FilterInvisible { get; set; }

		public RegionsEnumerator(IEnumerable<RegionBase> regions)
		{
			this.regions = new List<RegionBase>(regions);
			this.regions.Sort();
		}

		public RegionBase Current { get { return regions[index]; } }

		public bool MoveNext()
		{
			while (++index < regions.Count)
			{
				var area = regions[index] as AreaRegion;
				bool hidden = insideCollapsed && area == null;
				if (area != null)
				{
					hidden = insideCollapsed && !area.Top;
					insideCollapsed = area.Top && area.Collapsed;
				}
				if (!FilterInvisible || !hidden) return true;
			}
			return false;
		}
	}

	public static class GlobalParams
	{
		public static int CanvasGridSize = 9;
		public static char ArgumentsSeparator = ',';
		public static char DecimalSymbol = '.';
		public static string CurLang3Letter = "ENG";

		public static int ScreenFactorAccept(int value) { return value; }

		/// <summary>Rounds a length up to the canvas grid.</summary>
		public static int Grider(int value)
		{
			return (value + CanvasGridSize - 1) / CanvasGridSize * CanvasGridSize;
		}
	}

	public static class GlobalProfile
	{
		public static bool IsAutoReCalc = true;
	}

	/// <summary>The undo history: a list of the steps and transactions made.</summary>
	public class History
	{
		public List<string> Steps { get; private set; }

		public History() { Steps = new List<string>(); }

		public void AddStep(string name) { Steps.Add(name); }

		/// <summary>
		/// The isUndoable argument is ignored, and disposing only appends a step name. This history
		/// keeps names, not states, so nothing can be undone, unlike the worksheet history of SMath
		/// Studio, which supports undo.
		/// </summary>
		public IDisposable CreateTransaction(bool isUndoable) { return new Transaction(this); }

		class Transaction : IDisposable
		{
			readonly History history;

			public Transaction(History history) { this.history = history; }

			public void Dispose() { history.AddStep("Transaction"); }
		}
	}

	/// <summary>A worksheet: its regions in sheet order, its history and its evaluation.</summary>
	public class Document
	{
		public List<RegionBase> Regions { get; private set; }
		public History History { get; private set; }
		public bool EvaluationPending { get; private set; }

		/// <summary>Raised when a region asks for evaluation; the host evaluates once the current event is handled.</summary>
		public event EventHandler EvaluationRequested;
		public event EventHandler Changed;

		public Document()
		{
			Regions = new List<RegionBase>();
			History = new History();
		}

		public void Add(RegionBase region)
		{
			region.Parent = this;
			Regions.Add(region);
			Regions.Sort();
		}

		public void RequestEvaluation()
		{
			EvaluationPending = true;
			if (EvaluationRequested != null) EvaluationRequested(this, EventArgs.Empty);
		}

		public void Invalidate()
		{
			if (Changed != null) Changed(this, EventArgs.Empty);
		}

		/// <summary>A new store, then each evaluable region in sheet order.</summary>
		public Store Evaluate()
		{
			EvaluationPending = false;
			var store = new Store();
			Regions.Sort();
			foreach (RegionBase region in Regions.ToArray())
			{
				var evaluable = region as RegionEvaluable;
				if (evaluable == null) continue;
				evaluable.ErrorText = null;
				try { evaluable.OnEvaluation(store); }
				catch (Exception ex) { evaluable.ErrorText = ex.Message; }
				region.PrePainter();
			}
			Invalidate();
			return store;
		}
	}
}
