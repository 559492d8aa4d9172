/*
 * Declares exporting a named Windows event log, covering a count of days, to an output file.
 */
namespace ValdaTec.Abstract
{
    public interface IWindowsEventLogExporter
    {
        void ExportEventLog(string logName, int daysToExport, string outputFilename);
    }
}
