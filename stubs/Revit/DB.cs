// A stand-in for Revit's API (the CAD host is not rebuilt here): only what the MIMEVIA add-in and
// its example call. Document.ExportImage writes plain white PNGs in place of Revit's rendering.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.DB
{
    public sealed class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public static bool operator ==(ElementId a, ElementId b) { return a?.IntegerValue == b?.IntegerValue; }

        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }

        public override bool Equals(object obj) { return this == obj as ElementId; }

        public override int GetHashCode() { return IntegerValue; }
    }

    public sealed class ElementSet
    {
    }

    public enum ViewType { FloorPlan, ThreeD, Schedule, DrawingSheet, ProjectBrowser, SystemBrowser }

    public sealed class View
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public ViewType ViewType { get; set; }
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
    }

    public sealed class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public enum ExportRange { VisibleRegionOfCurrentView, SetOfViews }

    public enum ZoomFitType { FitToPage }

    public enum FitDirectionType { Horizontal, Vertical }

    public enum ImageResolution { DPI_150 }

    public enum ImageFileType { PNG }

    public sealed class ImageExportOptions
    {
        internal IList<ElementId> Views = new ElementId[0];

        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { Views = viewsAndSheets; }
    }

    public sealed class Document
    {
        /// <summary>The UI document whose windows a visible-region export looks at.</summary>
        internal UIDocument UIDocument;

        public Document(View activeView) { ActiveView = activeView; }

        public View ActiveView { get; }

        /// <summary>
        /// Writes one PNG a view beside FilePath, PixelSize pixels along FitDirection and three
        /// quarters of that across. The visible region needs a window open on the active view.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            var views = options.Views;
            if (options.ExportRange == ExportRange.VisibleRegionOfCurrentView)
            {
                if (!UIDocument.GetOpenUIViews().Any(window => window.ViewId == ActiveView.Id))
                {
                    throw new InvalidOperationException("The active view is not open in a window");
                }
                views = new[] { ActiveView.Id };
            }
            var along = options.PixelSize;
            // The other side is always three quarters of PixelSize here, whereas Revit derives it
            // from the view's own extents.
            var across = along * 3 / 4;
            var horizontal = options.FitDirection == FitDirectionType.Horizontal;
            // Only the active view among the listed ids is written here, while Revit exports every
            // view in the set. ZoomType, ImageResolution and the file-type options are never read.
            foreach (var id in views.Where(viewId => viewId == ActiveView.Id))
            {
                using (var image = new Bitmap(horizontal ? along : across, horizontal ? across : along))
                {
                    using (var graphics = Graphics.FromImage(image)) graphics.Clear(Color.White);
                    image.Save(options.FilePath + " - " + id.IntegerValue + ".png", ImageFormat.Png);
                }
            }
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public sealed class Application
    {
        public string VersionNumber { get; set; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { ReadOnly }

    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public sealed class ArgumentException : Exception
    {
        public ArgumentException(string message) : base(message) { }
    }
}
