using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MIMEVIA.Revit.Example
{
    /// <summary>
    /// Does Revit's part on the stand-in of its API: reads the add-in's manifest, starts the add-in,
    /// presses "Send View" on an active view open in one window, and shuts the add-in down.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            ViewType viewType;
            int width, height;
            if (args.Length != 4 || !Enum.TryParse(args[1], out viewType) ||
                !int.TryParse(args[2], out width) || !int.TryParse(args[3], out height))
            {
                Console.Error.WriteLine("usage: MIMEVIA.Revit.Example.exe <view name> <view type> <window width> <window height>");
                return 2;
            }
            // The add-in's dialogs hold text beyond ASCII, such as the dash of "Saved — …".
            Console.OutputEncoding = new UTF8Encoding(false);
            var manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MIMEVIA.Revit.addin");
            var addIn = XDocument.Load(manifest).Root.Element("AddIn");
            var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest), addIn.Element("Assembly").Value));
            var application = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
            var ribbon = new UIControlledApplication();
            application.OnStartup(ribbon);

            var button = ribbon.GetRibbonPanels("MIMEVIA").SelectMany(panel => panel.GetItems())
                .First(item => item.ItemText == "Send View");
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            var view = new View { Id = new ElementId(1), Name = args[0], ViewType = viewType };
            var data = new ExternalCommandData
            {
                Application = new UIApplication
                {
                    ActiveUIDocument = new UIDocument(new Document(view), new UIView(view.Id, new Rectangle(0, 0, width, height))),
                    Application = new Autodesk.Revit.ApplicationServices.Application { VersionNumber = "2025" },
                },
            };
            string message = null;
            command.Execute(data, ref message, new ElementSet());
            application.OnShutdown(ribbon);
            return 0;
        }
    }
}
