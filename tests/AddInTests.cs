/*
 * Runs the add-in's ribbon startup and its SendViewCommand against the Revit API classes built
 * here, then checks the files left in the inbox and the dialog text printed. Each test gets a
 * fresh temporary folder as XDG_DATA_HOME and redirects Console.Out to capture what
 * TaskDialog.Show prints. Dispose restores both. Send builds a document from the given view and
 * windows and runs the command. ManifestText and Manifest read the one JSON file the command
 * leaves, and they throw if there is none or more than one.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

// The add-in's inbox follows XDG_DATA_HOME and its dialogs go to standard output, both process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIMEVIA.Revit.Tests
{
    public sealed class AddInTests : IDisposable
    {
        /// <summary>
        /// The folder is unique per test instance, and xUnit makes a new instance for each test, so
        /// no test sees another test's inbox or heartbeat.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "mimevia-tests-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter dialogs = new StringWriter();
        /// <summary>
        /// Saved before the constructor redirects Console.Out, so Dispose can put the real writer
        /// back.
        /// </summary>
        readonly TextWriter output = Console.Out;

        public AddInTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Everything TaskDialog.Show prints lands here. Several tests compare the whole
            // trimmed text, so any other console output would break them.
            Console.SetOut(dialogs);
        }

        public void Dispose()
        {
            Console.SetOut(output);
            // The folder only exists once something was written, so the refusal tests leave
            // nothing to delete.
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        string Inbox => Path.Combine(data, "MIMEVIA Studio", "bridge", "inbox");

        Result Send(View view, params UIView[] windows)
        {
            // Building the UIDocument also links it into the Document, which the export needs in
            // order to find open windows. With no windows passed, the active view is open in none.
            var document = new UIDocument(new Document(view), windows);
            var host = new Autodesk.Revit.ApplicationServices.Application { VersionNumber = "2025" };
            var command = new ExternalCommandData
            {
                Application = new UIApplication { ActiveUIDocument = document, Application = host },
            };
            string message = null;
            return new SendViewCommand().Execute(command, ref message, new ElementSet());
        }

        /// <summary>
        /// Every test view has id 7, so a window made by Window matches it as the active view.
        /// </summary>
        static View View3D(string name = "{3D}") => new View { Id = new ElementId(7), Name = name, ViewType = ViewType.ThreeD };

        static UIView Window(View view, int width, int height) => new UIView(view.Id, new Rectangle(0, 0, width, height));

        /// <summary>
        /// Single throws unless exactly one manifest exists, so each read also checks that one send
        /// wrote one JSON file.
        /// </summary>
        string ManifestText() => File.ReadAllText(Directory.GetFiles(Inbox, "*.json").Single());

        JObject Manifest() => JObject.Parse(ManifestText());

        [Fact]
        public void StartupAddsSendViewButtonToMimeviaTab()
        {
            var app = new UIControlledApplication();

            Assert.Equal(Result.Succeeded, new MimeviaRibbon().OnStartup(app));

            var panel = Assert.Single(app.GetRibbonPanels("MIMEVIA"));
            Assert.Equal("MIMEVIA Studio", panel.Name);
            var button = Assert.Single(panel.GetItems());
            Assert.Equal("Send View", button.ItemText);
            // The host loads the command class by this path and class name, so the button must
            // name the assembly file the add-in was loaded from.
            Assert.Equal(typeof(MimeviaRibbon).Assembly.Location, button.AssemblyName);
            Assert.Equal("MIMEVIA.Revit.SendViewCommand", button.ClassName);
            Assert.Equal("Send the active view to MIMEVIA Studio", button.ToolTip);
        }

        [Fact]
        public void SendWritesPngAndManifestIntoInbox()
        {
            var view = View3D();

            // A 1600×900 window is wider than tall. The test expects a width of 2560 and compares
            // the height with the one read back from the PNG.
            Assert.Equal(Result.Succeeded, Send(view, Window(view, 1600, 900)));

            var png = Assert.Single(Directory.GetFiles(Inbox, "*.png"));
            var id = Path.GetFileNameWithoutExtension(png);
            // Exactly one PNG and one JSON, sharing one file stem, with nothing else in the inbox.
            Assert.Equal(new[] { id + ".json", id + ".png" }, Directory.GetFiles(Inbox).Select(Path.GetFileName).OrderBy(name => name));
            var manifest = Manifest();
            int height;
            using (var image = System.Drawing.Image.FromFile(png)) height = image.Height;
            Assert.Equal(id + ".png", (string)manifest["image_file"]);
            Assert.Equal("{3D}", (string)manifest["view_name"]);
            Assert.Equal("2025", (string)manifest["host_version"]);
            Assert.Equal(2560, (int)manifest["width"]);
            Assert.Equal(height, (int)manifest["height"]);
            // No heartbeat file exists in this test, so the dialog is the one saying Studio will
            // pick the file up later.
            Assert.Contains("MIMEVIA Studio: Saved — it will appear in MIMEVIA Studio when it opens", dialogs.ToString());
        }

        [Fact]
        public void StartupReusesExistingMimeviaTab()
        {
            var app = new UIControlledApplication();
            // Pre-creating the tab means a second CreateRibbonTab would throw, so startup must
            // cope with a tab that already exists.
            app.CreateRibbonTab("MIMEVIA");

            Assert.Equal(Result.Succeeded, new MimeviaRibbon().OnStartup(app));

            var panel = Assert.Single(app.GetRibbonPanels("MIMEVIA"));
            Assert.Equal("Send View", Assert.Single(panel.GetItems()).ItemText);
        }

        /// <summary>
        /// Each case must be refused: a template 3D view, an unprintable 3D view, and schedule,
        /// sheet and browser views even when printable.
        /// </summary>
        [Theory]
        [InlineData(ViewType.ThreeD, true, true)]
        [InlineData(ViewType.ThreeD, false, false)]
        [InlineData(ViewType.Schedule, false, true)]
        [InlineData(ViewType.DrawingSheet, false, true)]
        [InlineData(ViewType.ProjectBrowser, false, true)]
        public void SendRefusesViewsThatCannotBeExported(ViewType type, bool template, bool printable)
        {
            var view = new View { Id = new ElementId(7), Name = "View", ViewType = type, IsTemplate = template, CanBePrinted = printable };

            Assert.Equal(Result.Cancelled, Send(view, Window(view, 1600, 900)));

            Assert.Equal("MIMEVIA Studio: Open a 2D or 3D view to send", dialogs.ToString().Trim());
            // Refusal comes before any file work, so the inbox folder is not even created.
            Assert.False(Directory.Exists(Inbox));
        }

        /// <summary>
        /// 0 is a heartbeat written just now, which counts as fresh. One 20 seconds old and one
        /// dated 60 seconds ahead both get the saved-for-later dialog.
        /// </summary>
        [Theory]
        [InlineData(0, "Sent to MIMEVIA Studio")]
        [InlineData(-20, "Saved — it will appear in MIMEVIA Studio when it opens")]
        [InlineData(60, "Saved — it will appear in MIMEVIA Studio when it opens")]
        public void SendSaysWhetherStudioHeartbeatIsFresh(int secondsFromNow, string dialog)
        {
            var heartbeat = Path.Combine(data, "MIMEVIA Studio", "bridge", "studio.alive");
            Directory.CreateDirectory(Path.GetDirectoryName(heartbeat));
            File.WriteAllText(heartbeat, "");
            File.SetLastWriteTimeUtc(heartbeat, DateTime.UtcNow.AddSeconds(secondsFromNow));
            var view = View3D();

            Assert.Equal(Result.Succeeded, Send(view, Window(view, 1600, 900)));

            Assert.Equal("MIMEVIA Studio: " + dialog, dialogs.ToString().Trim());
        }

        [Fact]
        public void SendRetriesAsSetOfViewsWhenViewIsOpenInNoWindow()
        {
            // No window is passed, so a visible-region export throws. A PNG can then only come
            // from a set-of-views export that names the active view.
            Assert.Equal(Result.Succeeded, Send(View3D()));

            Assert.Single(Directory.GetFiles(Inbox, "*.png"));
        }

        [Fact]
        public void SendFitsTallWindowVertically()
        {
            var view = View3D();

            // At 900×1600 the long side is the height, so the fit runs vertically and the width
            // comes out below 2560.
            Assert.Equal(Result.Succeeded, Send(view, Window(view, 900, 1600)));

            var manifest = Manifest();
            Assert.Equal(2560, (int)manifest["height"]);
            Assert.True((int)manifest["width"] < 2560);
        }

        [Fact]
        public void ManifestEscapesViewName()
        {
            // Holds quotes, a backslash and the control character U+0001, which JSON must escape.
            // The raw character must not appear in the file, yet the name must parse back
            // unchanged.
            const string name = "A \"B\" \\ C\u0001";
            var view = View3D(name);

            Assert.Equal(Result.Succeeded, Send(view, Window(view, 1600, 900)));

            Assert.DoesNotContain("\u0001", ManifestText());
            Assert.Equal(name, (string)Manifest()["view_name"]);
        }
    }
}
