/*
 * Exports the active Revit view to PNG and drops it, with a JSON manifest, into an inbox folder
 * under LocalApplicationData for MIMEVIA Studio to pick up. Execute checks the view and exports
 * into a private temp folder. It then moves the PNG into the inbox, reads its pixel size from the
 * PNG header, and writes the manifest through a temp file and a rename. BuildManifest and Quote
 * build the JSON by hand, while ReadPngSize and ReadBigEndian parse the header. Any failure
 * removes the partial inbox files and is reported in a dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MIMEVIA.Revit
{
    /// <summary>
    /// A read-only transaction fits because the command only reads the model and writes files
    /// outside it.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class SendViewCommand : IExternalCommand
    {
        const string PluginVersion = "1.0.1";

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = data.Application.ActiveUIDocument;
                var document = uidoc?.Document;
                var view = document?.ActiveView;
                // Templates, unprintable views, schedules, sheets and browser views end in
                // Cancelled rather than Failed, and nothing is written for them.
                if (document == null || view is null || view.IsTemplate || !view.CanBePrinted ||
                    view.ViewType == ViewType.Schedule || view.ViewType == ViewType.DrawingSheet ||
                    view.ViewType == ViewType.ProjectBrowser || view.ViewType == ViewType.SystemBrowser)
                {
                    TaskDialog.Show("MIMEVIA Studio", "Open a 2D or 3D view to send");
                    return Result.Cancelled;
                }
                var root = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "MIMEVIA Studio", "bridge");
                var inbox = Path.Combine(root, "inbox");
                Directory.CreateDirectory(inbox);
                // The id names both inbox files. It is a UTC timestamp to the second plus the
                // first six hex digits of a new GUID, in the shape yyyyMMdd-HHmmss-a1b2c3, so two
                // sends within the same second still get distinct names.
                var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                         + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                var png = Path.Combine(inbox, id + ".png");
                var json = Path.Combine(inbox, id + ".json");
                var temp = Path.Combine(inbox, id + ".json.tmp");
                // Exporting into a fresh temp folder lets the output PNG be found by listing that
                // folder, without mixing it up with inbox files.
                var work = Path.Combine(Path.GetTempPath(), "MIMEVIA-Revit-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                try
                {
                    var options = new ImageExportOptions
                    {
                        ExportRange = ExportRange.VisibleRegionOfCurrentView,
                        FilePath = Path.Combine(work, "view"),
                        ZoomType = ZoomFitType.FitToPage,
                        PixelSize = 2560,
                        FitDirection = FitDirectionType.Horizontal,
                        ImageResolution = ImageResolution.DPI_150,
                        HLRandWFViewsFileType = ImageFileType.PNG,
                        ShadowViewsFileType = ImageFileType.PNG,
                    };
                    // PixelSize applies along FitDirection. When the open window is taller than
                    // wide, say 800 by 1200, the direction switches to vertical so the 2560 pixels
                    // go to the height. With no open window for the view, horizontal stays.
                    var uiView = uidoc.GetOpenUIViews().FirstOrDefault(window => window.ViewId == view.Id);
                    if (uiView != null)
                    {
                        var bounds = uiView.GetWindowRectangle();
                        if (bounds.Bottom - bounds.Top > bounds.Right - bounds.Left)
                        {
                            options.FitDirection = FitDirectionType.Vertical;
                        }
                    }
                    try
                    {
                        document.ExportImage(options);
                    }
                    catch (Exception viewExportError)
                    {
                        // Partial output from the failed attempt is removed so the retry's PNG is
                        // the only candidate. The retry exports the view as a one-item set of
                        // views instead of its visible region.
                        foreach (var stale in Directory.GetFiles(work, "*.png")) File.Delete(stale);
                        options.ExportRange = ExportRange.SetOfViews;
                        options.SetViewsAndSheets(new[] { view.Id });
                        try
                        {
                            document.ExportImage(options);
                        }
                        catch (Exception fallbackExportError)
                        {
                            throw new InvalidOperationException(
                                "Visible-region export failed (" + viewExportError.Message
                                + "); fallback export failed (" + fallbackExportError.Message + ")",
                                fallbackExportError);
                        }
                    }
                    // Revit picks the exported file name itself, so the code takes the most
                    // recently written PNG in the work folder.
                    var exported = Directory.GetFiles(work, "*.png")
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                    if (string.IsNullOrEmpty(exported))
                    {
                        throw new InvalidOperationException("Revit did not export a PNG for this view");
                    }
                    File.Move(exported, png);
                    int width, height;
                    // ReadPngSize also throws when the file is not a PNG, which sends control to
                    // the catch that deletes it.
                    ReadPngSize(png, out width, out height);
                    // The limit 40L * 1024 * 1024 is 41,943,040 bytes, and a larger file is
                    // deleted by the catch below.
                    if (new FileInfo(png).Length > 40L * 1024L * 1024L)
                    {
                        throw new InvalidOperationException("The exported PNG is larger than 40 MB");
                    }
                    var version = data.Application.Application.VersionNumber;
                    var manifest = BuildManifest(id, version, view.Name, width, height);
                    // The manifest is written as UTF-8 without a byte order mark. Writing to
                    // .json.tmp and then renaming means the .json name appears only once the
                    // manifest is complete, and only after the PNG is already in place.
                    File.WriteAllText(temp, manifest, new UTF8Encoding(false));
                    File.Move(temp, json);
                }
                catch
                {
                    // On any failure both inbox files are removed. The exception is then rethrown
                    // to the outer catch, which shows it and returns Failed.
                    TryDelete(png);
                    TryDelete(temp);
                    throw;
                }
                finally
                {
                    // An IOException while deleting the work folder is ignored so that cleanup
                    // does not replace the export result or its error.
                    try { Directory.Delete(work, true); } catch (IOException) { }
                }
                var heartbeat = Path.Combine(root, "studio.alive");
                // Studio counts as open when studio.alive was written within the last 15 seconds.
                // A timestamp in the future gives a negative age and counts as closed. Only the
                // dialog text depends on this check.
                var studioOpen = File.Exists(heartbeat) &&
                    DateTime.UtcNow.Subtract(File.GetLastWriteTimeUtc(heartbeat)).TotalSeconds >= 0 &&
                    DateTime.UtcNow.Subtract(File.GetLastWriteTimeUtc(heartbeat)).TotalSeconds < 15;
                TaskDialog.Show("MIMEVIA Studio", studioOpen
                    ? "Sent to MIMEVIA Studio"
                    : "Saved — it will appear in MIMEVIA Studio when it opens");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MIMEVIA Studio", "Could not send view: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Numbers use InvariantCulture and the timestamp is UTC, so the output does not vary with
        /// the user's locale. Every string field passes through Quote.
        /// </summary>
        static string BuildManifest(string id, string hostVersion, string viewName, int width, int height)
        {
            return "{\"schema\":1,\"id\":" + Quote(id) +
                ",\"source\":\"revit\",\"host_version\":" + Quote(hostVersion) +
                ",\"view_name\":" + Quote(viewName) +
                ",\"capture\":\"viewport\",\"width\":" +
                width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"height\":" +
                height.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"created_at\":" +
                Quote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    System.Globalization.CultureInfo.InvariantCulture)) +
                ",\"image_file\":" + Quote(id + ".png") +
                ",\"plugin_version\":" + Quote(PluginVersion) + "}";
        }

        static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            foreach (var ch in value)
            {
                if (ch == '"' || ch == '\\') builder.Append('\\').Append(ch);
                else if (ch < 32) builder.Append("\\u" + ((int)ch).ToString("x4",
                    System.Globalization.CultureInfo.InvariantCulture));
                else builder.Append(ch);
            }
            return builder.Append('"').ToString();
        }

        static void ReadPngSize(string path, out int width, out int height)
        {
            using (var stream = File.OpenRead(path))
            {
                var header = new byte[24];
                // A file shorter than 24 bytes, or one not starting with the PNG signature, is
                // rejected. Bytes 16–19 and 20–23 hold the width and height of the IHDR chunk,
                // which the PNG standard places first.
                if (stream.Read(header, 0, header.Length) != header.Length ||
                    header[0] != 0x89 || header[1] != 0x50 || header[2] != 0x4e || header[3] != 0x47)
                {
                    throw new InvalidDataException("Exported image is not PNG");
                }
                width = ReadBigEndian(header, 16);
                height = ReadBigEndian(header, 20);
                // A value with its top bit set reads as negative, so it is rejected here along
                // with zero.
                if (width <= 0 || height <= 0)
                {
                    throw new InvalidDataException("Invalid exported image dimensions");
                }
            }
        }

        static int ReadBigEndian(byte[] bytes, int offset)
        {
            // The four bytes are combined most significant first, so 00 00 0A 00 gives 2560.
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        static void TryDelete(string path)
        {
            // Missing files and IOException are ignored, so cleanup inside a catch does not
            // replace the original exception.
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
        }
    }
}
