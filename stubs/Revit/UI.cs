// A stand-in for Revit's API (the CAD host is not rebuilt here): only what the MIMEVIA add-in and
// its example call. The ribbon is kept in memory and TaskDialog writes to standard output.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public sealed class UIControlledApplication
    {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Throws when a tab of that name already exists.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tabName + "\" already exists");
            }
            tabs.Add(tabName, new List<RibbonPanel>());
        }

        /// <summary>
        /// Revit rejects a panel name already used in the tab; this adds the duplicate.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel { Name = panelName };
            GetRibbonPanels(tabName).Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) { return tabs[tabName]; }
    }

    public sealed class RibbonPanel
    {
        readonly List<PushButton> items = new List<PushButton>();

        public string Name { get; internal set; }

        public PushButton AddItem(PushButtonData itemData)
        {
            var button = new PushButton(itemData);
            items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() { return items; }
    }

    public sealed class PushButtonData
    {
        internal readonly string Text, AssemblyName, ClassName;

        /// <summary>
        /// The name argument is dropped, so two buttons of one name can share a panel here, which
        /// Revit refuses.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
    }

    /// <summary>
    /// Image and LargeImage are typed object: a field of a WPF type would keep this class from
    /// loading under Mono, which has no PresentationCore.
    /// </summary>
    public sealed class PushButton
    {
        readonly PushButtonData data;

        internal PushButton(PushButtonData data) { this.data = data; }

        public string ItemText => data.Text;
        public string AssemblyName => data.AssemblyName;
        public string ClassName => data.ClassName;
        public string ToolTip { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Returns nothing and prints one line, where Revit shows a modal dialog and returns a
        /// TaskDialogResult.
        /// </summary>
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
        }
    }

    public sealed class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public sealed class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; }
    }

    public sealed class UIDocument
    {
        readonly UIView[] windows;

        public UIDocument(Document document, params UIView[] windows)
        {
            Document = document;
            document.UIDocument = this;
            this.windows = windows;
        }

        public Document Document { get; }

        public IList<UIView> GetOpenUIViews() { return windows; }
    }

    public sealed class UIView
    {
        readonly Rectangle window;

        public UIView(ElementId viewId, Rectangle window)
        {
            ViewId = viewId;
            this.window = window;
        }

        public ElementId ViewId { get; }

        public Rectangle GetWindowRectangle() { return window; }
    }
}
