/*
 * Moves finished daily log files from the logs folder into zip files under an Archive subfolder,
 * then trims that subfolder to a set number of zips per kind. The public method picks the app name
 * and builds filename patterns for the debug, automation and audit logs, each in a compact
 * eight-digit date form and a dashed date form. It then handles each kind in turn. For each
 * matching file not dated today, the file and its size-rolled companions are zipped into a
 * temporary file, the zip is moved into the archive, and only then are the sources deleted.
 * Purging then deletes the zips that sort first by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using Path = System.IO.Path;

namespace ValdaTec.Concrete.Logging.Serilog
{
  public class SerilogLogArchiver : ILogArchiver
  {
    private readonly IFileOperations fileOperations;
    private readonly ILoggerService logger;
    private readonly IDateTimeProvider dateTimeProvider;
    /// <summary>
    /// Set at the start of ArchivePreviousAndPurgeOverflow and read by the helpers, so the helpers
    /// only work when called through that method.
    /// </summary>
    private string appNameToArchive;

    public SerilogLogArchiver(IFileOperations fileOperations, ILoggerService logger, IDateTimeProvider dateTimeProvider)
    {
      this.fileOperations = fileOperations;
      this.logger = logger;
      this.dateTimeProvider = dateTimeProvider;
    }

    public void ArchivePreviousAndPurgeOverflow(string appName = null, int retainCount = 30)
    {
      appNameToArchive = !string.IsNullOrWhiteSpace(appName) ? appName : Constants.CurrentAppName;

      var logsRegex = new Regex("^" + appNameToArchive + "_\\d\\d\\d\\d\\d\\d\\d\\d.log$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline); // old format
      var logsRegex2 = new Regex("^" + appNameToArchive + "_\\d\\d\\d\\d-\\d\\d-\\d\\d.log$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline); //new format
      var automationLogsRegex = new Regex("^" + appNameToArchive + "_automation_\\d\\d\\d\\d\\d\\d\\d\\d.log$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline); // old format
      var automationLogsRegex2 = new Regex("^" + appNameToArchive + "_automation_\\d\\d\\d\\d-\\d\\d-\\d\\d.log$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline); //new format
      var auditLogsRegex = new Regex("^" + appNameToArchive + "_\\d\\d\\d\\d\\d\\d\\d\\d.json$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline); // old format
      var auditLogsRegex2 = new Regex("^" + appNameToArchive + "_\\d\\d\\d\\d-\\d\\d-\\d\\d.json$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline); //new format

      // Nothing happens when the logs folder does not exist; the Archive subfolder is created
      // later, and only if there is something to archive.
      var source = logger.LogsPath;
      var destination = Path.Combine(source, "Archive");
      if (fileOperations.DirectoryExists(source))
      {
        ArchivePreviousAndPurgeOverflowOfType(source, destination, "Debug", retainCount, logsRegex, logsRegex2);
        ArchivePreviousAndPurgeOverflowOfType(source, destination, "Automation", retainCount, automationLogsRegex,
          automationLogsRegex2);
        ArchivePreviousAndPurgeOverflowOfType(source, destination, "Audit", retainCount, auditLogsRegex,
          auditLogsRegex2);
      }
    }

    private void ArchivePreviousAndPurgeOverflowOfType(string logPath, string archivePath, string logKind,
      int retainCount, params Regex[] regexes)
    {
      // An error for one kind is logged as critical and swallowed, so the remaining kinds are
      // still processed.
      try
      {
        Archive(logPath, archivePath, logKind, regexes);
        // Purge runs whenever the Archive folder exists, even if nothing new was archived on this
        // run.
        if (fileOperations.DirectoryExists(archivePath)) Purge(archivePath, appNameToArchive + "_" + logKind, retainCount);
      }
      catch (Exception ex)
      {
        logger.Critical(LogEventCategory.Telemetry, LogEventFunctionalArea.Logging, ex, ex.Message);
      }
    }

    private void Archive(string logPath, string archivePath, string logKind, Regex[] regexes)
    {
      var files = fileOperations
        .GetFiles(logPath, "*.*", SearchOption.TopDirectoryOnly)
        .Where(filename =>
        {
          var filenameNoPath = Path.GetFileName(filename);
          return regexes.Any(regex => regex.IsMatch(filenameNoPath));
        })
        .OrderBy(x => x)
        .ToArray();

      if (files.Length > 0)
      {
        if (!fileOperations.DirectoryExists(archivePath)) fileOperations.CreateDirectory(archivePath);
        var today = dateTimeProvider.Today;
        // Compact date form: the year, then the month and day each padded to two digits, so month
        // 3 becomes 03.
        var todayPrefix = string.Format("{0}{1:D2}{2:D2}", today.Year, today.Month, today.Day);
        for (var i = 0; i < files.Length; i++)
        {
          if (Path.GetFileNameWithoutExtension(files[i])
            .Contains(todayPrefix) || Path.GetFileNameWithoutExtension(files[i]).Contains(today.ToString("yyyy-MM-dd"))) //do not archive logs for the current day
            continue;

          // Splitting on underscores and reversing puts the last segment first. For a matched name
          // that segment is the date, eight characters in the compact form or ten in the dashed
          // form, and it becomes part of the zip name; otherwise the next segment back is used.
          var splitName = Path.GetFileNameWithoutExtension(files[i]).Split('_').AsEnumerable().Reverse().ToArray();
          var rotatedNameLength = splitName[0].Length;
          var rotationType = rotatedNameLength == 8 || rotatedNameLength == 10 ? splitName[0] : splitName[1];
          // The zip is built in the logs folder rather than the archive, so a half-written zip
          // never appears in the archive under its final name.
          var archiveFilenameTmp =
            Path.Combine(logPath, appNameToArchive + "_" + logKind + "_" + rotationType +
                                  ".zip"); // creates temporary archive, files immediately moved out
          var archiveFilename = Path.Combine(archivePath,
            appNameToArchive + "_" + logKind + "_" + rotationType + ".zip");
          var filesToInclude = new List<string> {files[i]};
          // Also collects files named with this file's base name plus an underscore and three
          // characters before the same extension, such as the _001 files the rolling sink writes
          // when a day's file reaches its size limit.
          var filesRoll = fileOperations.GetFiles(logPath,
            "*" + Path.GetFileNameWithoutExtension(files[i]) + "_???" + Path.GetExtension(files[i]),
            SearchOption.TopDirectoryOnly); // get rotated files as well
          filesToInclude.AddRange(filesRoll);
          var archived = false;
          try
          {
            using (var memoryStream = fileOperations.OpenFile(archiveFilenameTmp, FileMode.Create, FileAccess.Write))
            {
              using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create))
              {
                foreach (var filesToAdd in filesToInclude)
                {
                  var fileToAdd = archive.CreateEntry(Path.GetFileName(filesToAdd));
                  using (var entryStream = fileToAdd.Open())
                  {
                    using (var fileStream = fileOperations.OpenFile(filesToAdd, FileMode.Open, FileAccess.Read))
                    {
                      fileStream.CopyTo(entryStream);
                    }
                  }
                }
              }
            }

            // Sources are deleted only after the move succeeds, so a failure while zipping or
            // moving leaves the original logs in place for the next run.
            fileOperations.Move(archiveFilenameTmp, archiveFilename);
            archived = true;
            foreach (var logFile in filesToInclude)
              fileOperations.DeleteFile(logFile);
          }
          catch (Exception) // got in a failed state -- cleanup
          {
            if (fileOperations.FileExists(archiveFilenameTmp))
              fileOperations.DeleteFile(archiveFilenameTmp);
            // archived records whether the move finished; if deleting a source fails after the
            // move, the zip already in the archive is kept.
            if (!archived && fileOperations.FileExists(archiveFilename))
              fileOperations.DeleteFile(archiveFilename);
          }
        }
      }
    }

    private void Purge(string archivePath, string prefix, int retainCount)
    {
      var files = fileOperations
        .GetFiles(archivePath, $"{prefix}_*.zip", SearchOption.TopDirectoryOnly)
        .OrderBy(x => x);
      var filesArray = files.ToArray();
      // Example: 33 matching zips with retainCount 30 gives purgeCount 3, so the first three in
      // name order are deleted; a failed delete is ignored and the loop continues.
      if (filesArray.Length > retainCount)
      {
        var purgeCount = filesArray.Length - retainCount;
        for (var i = 0; i < purgeCount; i++)
        {
          try
          {
            fileOperations.DeleteFile(filesArray[i]);
          }
          catch (Exception)
          {
          }
        }
      }
    }
  }
}
