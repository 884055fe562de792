/*
 * Lists the four kinds of analysis a scan can run.
 */
namespace ImageTwinPro.Core.Models;

public enum AnalysisMode
{
    Exact,
    Similar,
    CompareFolders,
    Exif
}
