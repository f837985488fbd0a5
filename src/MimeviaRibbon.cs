/*
 * Adds a ribbon tab, a panel and one push button that launches SendViewCommand from this same
 * assembly, then attaches optional icons from an icons folder beside the assembly. All of these
 * steps share one catch, so a failure skips the remaining steps but startup still succeeds.
 */
using System;
using System.IO;
using Autodesk.Revit.UI;

namespace MIMEVIA.Revit
{
    /// <summary>
    /// Registers one "Send View" button on a MIMEVIA tab when Revit starts. Startup always reports
    /// success, so a ribbon failure only shows a dialog and never blocks Revit.
    /// </summary>
    public sealed class MimeviaRibbon : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // Revit throws an ArgumentException when the tab name is taken, and that is
                // treated as success so the panel still goes onto the existing tab.
                try
                {
                    app.CreateRibbonTab("MIMEVIA");
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // The tab already exists.
                }

                var panel = app.CreateRibbonPanel("MIMEVIA", "MIMEVIA Studio");
                // The button binds to the command by assembly path and full type name, so
                // SendViewCommand must stay a public type in this assembly.
                var data = new PushButtonData(
                    "MIMEVIA_SendView", "Send View", typeof(MimeviaRibbon).Assembly.Location,
                    typeof(SendViewCommand).FullName);
                var button = panel.AddItem(data) as PushButton;
                if (button != null)
                {
                    button.ToolTip = "Send the active view to MIMEVIA Studio";
                    // If the assembly directory cannot be determined, this falls back to a
                    // relative "icons" path.
                    var dir = Path.Combine(Path.GetDirectoryName(typeof(MimeviaRibbon).Assembly.Location) ?? "",
                                           "icons");
                    SetIcon(button, Path.Combine(dir, "mimevia_send_16.png"), false);
                    SetIcon(button, Path.Combine(dir, "mimevia_send_32.png"), true);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MIMEVIA Studio", "Could not create the MIMEVIA ribbon: " + ex.Message);
            }
            return Result.Succeeded;
        }

        static void SetIcon(PushButton button, string file, bool large)
        {
            // A missing icon file is skipped, and the button simply has no image of that size.
            if (!File.Exists(file)) return;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(file, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Freeze makes the image read-only.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            if (large) button.LargeImage = image; else button.Image = image;
        }

        public Result OnShutdown(UIControlledApplication app) { return Result.Succeeded; }

    }
}
