// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
// The site only writes 'using' lines for these namespaces; a namespace is emitted to metadata only
// when it holds a public type, so each one gets a marker type with a name nothing else uses.

namespace Syncfusion.Blazor.Notifications
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Notifications</c> exist; the stand-in has no component here.</summary>
    public static class NotificationsNamespace { }
}

namespace Syncfusion.Blazor.Layouts
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Layouts</c> exist; the stand-in has no component here.</summary>
    public static class LayoutsNamespace { }
}

namespace Syncfusion.Blazor.PivotView.Internal
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.PivotView.Internal</c> exist; the stand-in has no component here.</summary>
    public static class PivotViewInternalNamespace { }
}

namespace Syncfusion.Blazor.CircularGauge
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.CircularGauge</c> exist; the stand-in has no component here.</summary>
    public static class CircularGaugeNamespace { }
}

namespace Syncfusion.XlsIO
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.XlsIO</c> exist; the stand-in has no component here.</summary>
    public static class XlsIONamespace { }
}

namespace Syncfusion.Blazor.Gantt
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Gantt</c> exist; the stand-in has no component here.</summary>
    public static class GanttNamespace { }
}

namespace Syncfusion.Blazor.Spreadsheet
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Spreadsheet</c> exist; the stand-in has no component here.</summary>
    public static class SpreadsheetNamespace { }
}

namespace Syncfusion.Blazor.Documents
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Documents</c> exist; the stand-in has no component here.</summary>
    public static class DocumentsNamespace { }
}

namespace Syncfusion.Blazor.PdfViewer
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.PdfViewer</c> exist; the stand-in has no component here.</summary>
    public static class PdfViewerNamespace { }
}

namespace Syncfusion.Blazor.Charts
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Charts</c> exist; the stand-in has no component here.</summary>
    public static class ChartsNamespace { }
}

namespace Syncfusion.Blazor.Lists
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Lists</c> exist; the stand-in has no component here.</summary>
    public static class ListsNamespace { }
}

namespace Syncfusion.Blazor.Diagram
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Diagram</c> exist; the stand-in has no component here.</summary>
    public static class DiagramNamespace { }
}

namespace Syncfusion.Blazor.Schedule
{
    /// <summary>Marker: makes the namespace <c>Syncfusion.Blazor.Schedule</c> exist; the stand-in has no component here.</summary>
    public static class ScheduleNamespace { }
}
