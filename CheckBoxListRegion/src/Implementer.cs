/*
 * Plugs a check-box list region into the host. Initialize fills the dependency and drag-and-drop
 * arrays that Dependences and DragAndDropFileTypes return, so both read null until it has run.
 * GetMenuItems puts a CheckBoxList item under a Controls menu, and choosing that item runs
 * AddRegion to build a new region. GetContextMenuItems gives three commands that each rewrite the
 * selected region's 1-based CheckedIndices and then ask for evaluation.
 */
using System;
using System.Collections.Generic;
using SMath.Control;
using SMath.Manager;

namespace CheckBoxListRegion
{
    public class Implementer : IPluginCustomRegion
    {
        AssemblyInfo[] dependences;
        DragAndDropFileType[] dragAndDropFileTypes;

        public RegionBase CreateNew(SessionProfile sessionProfile)
        {
            return new CheckBoxList(sessionProfile);
        }
        public MenuButton[] GetMenuItems(SessionProfile sessionProfile)
        {
            MenuButton menuItem = new MenuButton("Controls");

            MenuButton tbMenuItem = new MenuButton("CheckBoxList", AddRegion);
            tbMenuItem.Behavior = MenuButtonBehavior.Form;
            tbMenuItem.Icon = Resources.menu;
            menuItem.AppendChild(tbMenuItem);
            
            return new MenuButton[] { menuItem };
        }
        /// <summary>
        /// Only the first of the current regions is used. An empty selection throws on the index,
        /// and a region of another type throws on the cast, both before any command is built.
        /// </summary>
        public MenuButton[] GetContextMenuItems(MenuContext context)
        {
            // Gets the CheckBoxList region selected by the user
            CheckBoxList thisRegion = (CheckBoxList)context.CurrentRegions[0];

            MenuButton checkAll = new MenuButton("Check all", args => {
                // Rebuilding the list from 1 to Count keeps the indices 1-based and ascending,
                // without duplicates.
                thisRegion.CheckedIndices.Clear();
                for (int i = 1; i <= thisRegion.ListValues.Count; i++)
                {
                    thisRegion.CheckedIndices.Add(i);
                }
                // Evaluation is requested with true after each change, as all three commands do.
                thisRegion.RequestEvaluation(true);
            });
            MenuButton uncheckall = new MenuButton("Check none", args => {
                thisRegion.CheckedIndices.Clear();
                thisRegion.RequestEvaluation(true);
            });
            // Unlike the other two commands, this one replaces CheckedIndices with a new list
            // instead of clearing the old one. With 4 items and {2, 5} checked, the loop keeps 1,
            // 3 and 4, and the stale 5 disappears.
            MenuButton invert = new MenuButton("Invert selection", args => {
                // This builds the complement over 1..Count in ascending order, which also drops
                // any stale indices beyond the current item count.
                List<int> reverseIndices = new List<int>();
                for (int i = 1; i <= thisRegion.ListValues.Count; i++)
                {
                    if (!thisRegion.CheckedIndices.Contains(i)) {
                        reverseIndices.Add(i);
                    }
                }
                thisRegion.CheckedIndices = reverseIndices;
                thisRegion.RequestEvaluation(true);
            });

            return new MenuButton[] { checkAll, uncheckall, invert};
        }

        public string TagName { get { return "checkboxlist"; } }
        public DragAndDropFileType[] DragAndDropFileTypes { get { return dragAndDropFileTypes; } }
        /// <summary>
        /// A new empty array on every read means that no clipboard format is offered.
        /// </summary>
        public string[] SupportedClipboardFormats { get { return new string[0]; } }

        public void Initialize()
        {
            // The region depends on the host program, named by title, version 0.98 and its GUID.
            dependences = new AssemblyInfo[] {
				new AssemblyInfo("SMath Studio", new Version(0, 98),
					new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))
			};
            dragAndDropFileTypes = new DragAndDropFileType[0];
        }

        public AssemblyInfo[] Dependences
        {
            get { return dependences; }
        }
        public void Dispose() { }

        /// <summary>
        /// Passes the new region back through args.CurrentRegion. The region is built from the
        /// session profile that came with the menu call.
        /// </summary>
        void AddRegion(MenuButtonArgs args)
        {
            args.CurrentRegion = new CheckBoxList(args.SessionProfile);
        }
    }
}
