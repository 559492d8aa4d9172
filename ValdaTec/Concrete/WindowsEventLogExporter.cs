/*
 * Exports the recent entries of a named Windows event log to a file through an EventLogSession,
 * filtering them by time with an XPath query and rendering their messages in en-US.
 */
namespace ValdaTec.Concrete
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using System.Globalization;

    using ValdaTec.Abstract;

    public class WindowsEventLogExporter: IWindowsEventLogExporter
    {
        /// <inheritdoc />
        public void ExportEventLog(
            string logName,
            int daysToExport,
            string outputFilename)
        {
            using (var session = new EventLogSession())
            {
                // False here makes a query error throw instead of being tolerated.
                session.ExportLogAndMessages(
                    logName,
                    PathType.LogName,
                    this.BuildQuery(daysToExport),
                    outputFilename,
                    false,
                    CultureInfo.GetCultureInfo("en-US"));
            }
        }

        /// <summary>
        /// The start is now (UTC) minus daysToExport, in round-trip "O" format; with 7, records
        /// created in the last 7 days match, and with 0 only records from now onward match.
        /// </summary>
        private string BuildQuery(int daysToExport)
        {
            var startTime = DateTime.UtcNow.AddDays(daysToExport * -1);
            var startTimeAsString = startTime.ToString("O");

            return $"*[System[TimeCreated[@SystemTime >= '{startTimeAsString}']]]";
        }
    }
}
