/*
 * Scans a text log for new error entries and hands the five most recent to the health status
 * reporter. Ingest reads a temporary copy of the log line by line and groups the lines into
 * entries, each starting at a line whose timestamp prefix ExtractTimestamp parses and strips. Each
 * finished entry passes through ProcessEntry, which keeps it only if it is newer than the
 * persisted LastFilterEventTimestamp, less than 24 hours old, and contains EXCEPTION or FAILURE.
 * After each scan the persisted timestamp moves to the last timestamp parsed, so entries already
 * seen are skipped on later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ObveRio.Abstract;

using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio.Concrete
{
    public class FilterLogIngester : IFilterLogIngester
    {
        /// <summary>
        /// Resolved against the CommonApplicationData folder by FilterLogFilename.
        /// </summary>
        private const string RelativeLogFilename = @"Garsavia\Garsavia for Active Directory\Logs\GarsaviaFilter.txt";
        private readonly IFileOperations fileOperations;
        private readonly ILoggerService loggerService;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly IServiceHealthStatusReporter serviceHealthStatusReporter;
        private readonly IDateTimeProvider dateTimeProvider;
        private string filterLogFilename;

        public FilterLogIngester(IFileOperations fileOperations, ILoggerService loggerService, IMachinePersistentSettings persistentSettings, IServiceHealthStatusReporter serviceHealthStatusReporter, IDateTimeProvider dateTimeProvider)
        {
            this.fileOperations = fileOperations;
            this.loggerService = loggerService;
            this.persistentSettings = persistentSettings;

            this.serviceHealthStatusReporter = serviceHealthStatusReporter;
            this.dateTimeProvider = dateTimeProvider;
        }

        private string FilterLogFilename
        {
            get
            {
                // The full path is built on first use and cached in the field for later calls.
                if (string.IsNullOrWhiteSpace(this.filterLogFilename))
                {
                    this.filterLogFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RelativeLogFilename);
                }

                return this.filterLogFilename;
            }
        }

        public bool Ingest()
        {
            try
            {
                if (this.fileOperations.FileExists(this.FilterLogFilename))
                {
                    this.loggerService.Debug(LogEventCategory.RoutineCheck, LogEventFunctionalArea.FilterLogs, "Scanning for new filter errors...");
                    // The log is copied to a temp file and read from there; the finally block
                    // deletes the copy whether parsing succeeds or throws.
                    var tempPath = this.fileOperations.CreateTempFile(false);
                    try
                    {
                        this.fileOperations.CopyFile(this.FilterLogFilename, tempPath, true);
                        using (var fileStream = this.fileOperations.OpenFile(tempPath, FileMode.Open, FileAccess.Read))
                        {
                            using (var fileReader = new StreamReader(fileStream))
                            {
                                var newEntries = new List<GarsaviaFilterDriverError>();
                                var currentEntryText = string.Empty;
                                // Lines before the first timestamped line collect under
                                // DateTime.MinValue, which ProcessEntry always rejects because
                                // MinValue is never after the stored timestamp.
                                var currentEntryTs = DateTime.MinValue;
                                while (!fileReader.EndOfStream)
                                {
                                    var line = fileReader.ReadLine()?.Trim();
                                    if (string.IsNullOrWhiteSpace(line)) continue;
                                    // On success the timestamp prefix is removed from line through
                                    // the ref parameter, leaving only the message text.
                                    var tsMaybe = this.ExtractTimestamp(ref line);
                                    if (tsMaybe.HasValue)
                                    {
                                        // A new timestamp closes the previous entry. The first
                                        // call sees empty text and MinValue, so it adds nothing.
                                        this.ProcessEntry(currentEntryTs, currentEntryText, newEntries);
                                        currentEntryText = string.Empty;
                                        currentEntryTs = tsMaybe.Value;
                                    }

                                    // Newlines go only between lines of an entry, never before its
                                    // first line.
                                    if (!string.IsNullOrWhiteSpace(currentEntryText))
                                    {
                                        currentEntryText += Environment.NewLine;
                                    }

                                    // A line that held only a timestamp is empty once the prefix
                                    // is removed, so it starts an entry without adding text.
                                    if (!string.IsNullOrEmpty(line.Trim()))
                                    {
                                        currentEntryText += line;
                                    }

                                }

                                // The loop flushes an entry only when the next timestamp arrives,
                                // so the final entry is flushed here.
                                if (!string.IsNullOrWhiteSpace(currentEntryText))
                                {
                                    this.ProcessEntry(currentEntryTs, currentEntryText, newEntries);
                                }

                                // This must come after the final ProcessEntry, which compares
                                // against the old value. It is stored even when nothing is
                                // reported, and becomes MinValue if no line had a timestamp.
                                this.persistentSettings.LastFilterEventTimestamp = currentEntryTs;
                                if (newEntries.Count > 0)
                                {
                                    // If seven entries qualify, only the five with the latest
                                    // timestamps are reported, newest first.
                                    var mostRecent = newEntries.OrderByDescending(x => x.Timestamp).Take(5).ToList();
                                    this.serviceHealthStatusReporter.ReportFilterErrors(mostRecent);
                                    // True only when errors were reported. A missing file, no new
                                    // errors, or an exception all end at the false return below.
                                    return true;
                                }
                            }
                        }
                    }
                    finally
                    {
                        this.fileOperations.DeleteFile(tempPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in copying, reading or reporting is logged and swallowed, so the
                // caller just sees false.
                this.loggerService.Error(LogEventCategory.RoutineCheck, LogEventFunctionalArea.FilterLogs, ex, $"Failed to ingest filter log: {ex.Message}");
            }

            return false;
        }

        private void ProcessEntry(DateTime entryTimestamp, string entryText, List<GarsaviaFilterDriverError> entries)
        {
            // Entries older than 24 hours before the provider's current time are dropped even if
            // never seen before.
            var compareTime = this.dateTimeProvider.Now.AddHours(-24);
            if (entryTimestamp > this.persistentSettings.LastFilterEventTimestamp && (entryText.Contains("EXCEPTION") || entryText.Contains("FAILURE")) && entryTimestamp >= compareTime)
            {
                entries.Add(new GarsaviaFilterDriverError { Timestamp = entryTimestamp, Text = entryText });
            }
        }

        /// <summary>
        /// Expects the line to start with three space-separated fields, where the second is
        /// month.day.year and the third is hour:minute:second. The first field is only counted, not
        /// read.
        /// </summary>
        private DateTime? ExtractTimestamp(ref string line)
        {
            try
            {
                var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 3)
                {
                    var datePart = fields[1];
                    var dateSegments = datePart.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if (dateSegments.Length == 3)
                    {
                        var month = int.Parse(dateSegments[0]);
                        var day = int.Parse(dateSegments[1]);
                        var year = int.Parse(dateSegments[2]);

                        var timePart = fields[2];
                        var timeSegments = timePart.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        if (timeSegments.Length == 3)
                        {
                            var hour = int.Parse(timeSegments[0]);
                            var minute = int.Parse(timeSegments[1]);
                            var second = int.Parse(timeSegments[2]);

                            // Non-numeric segments or out-of-range values throw and are caught
                            // below. The method then returns null, and the line is treated as a
                            // continuation of the current entry.
                            var parsedTs = new DateTime(year, month, day, hour, minute, second);
                            // The +3 covers one space after each of the three fields. For example,
                            // field lengths 4, 10 and 8 give 25, which cuts the line where the
                            // message text begins.
                            var charsUsed = fields[0].Length + fields[1].Length + fields[2].Length + 3;
                            line = line.Substring(charsUsed);
                            return parsedTs;
                        }
                    }
                }
            }
            catch (Exception)
            {
               //  Ignore
            }

            return null;
        }
    }
}
