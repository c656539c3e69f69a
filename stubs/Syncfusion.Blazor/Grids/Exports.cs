// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
namespace Syncfusion.Blazor.Grids.Exports;

/// <summary>MIME types of the files the grid exports.</summary>
public static class ExportMimeTypes
{
    /// <summary>Excel workbook.</summary>
    public const string Excel = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    /// <summary>PDF document.</summary>
    public const string Pdf = "application/pdf";
}
