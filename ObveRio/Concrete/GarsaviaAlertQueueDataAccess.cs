/*
 * Keeps one persistent queue of compromised-user alert records per AlertType, each stored as a
 * text file named after the enum value with an .eaq extension under BaseFolder. Each file starts
 * with a header line carrying the schema version, followed by one single-line JSON record per
 * line. Reads stream the file through EnumerateQueue. Every change rebuilds the whole queue into a
 * temporary file through that same enumeration and then copies it over the real file. Before a
 * queue file is read or rewritten, EnsureInitialized imports the legacy single-file JSON cache,
 * discards files whose header version is out of range, and creates missing files with a header.
 */
using ObveRio.Models;
using ValdaTec;
using ValdaTec.Abstract.DotNetFramework;
using static ValdaTec.Constants;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObveRio.Concrete
{
    /// <summary>
    /// Username comparison throughout is ordinal and case-insensitive, so "Alice" and "ALICE" count
    /// as the same queue entry.
    /// </summary>
    public class GarsaviaAlertQueueDataAccess : Abstract.IGarsaviaAlertQueueDataAccess
    {
        /// <summary>
        /// The legacy cache holds a single JSON dictionary from alert type to item list. If it is
        /// present in BaseFolder, it is imported into the per-type files and then deleted.
        /// </summary>
        private const string AlertQueueCacheFilenameV1 = "GarsaviaAlertQueue.json";
        /// <summary>
        /// This is the header version written into new files. CheckForAndHandleUpgrade keeps files
        /// whose header number lies between 2 and this value and deletes the rest, so with the
        /// value 2 only version 2 files survive.
        /// </summary>
        private const int AlertQueueCacheVersionCurrent = 2;
        /// <summary>
        /// Example: a queue holding 74 users that receives a new one reaches 75 and raises the
        /// event. Adding a username already present leaves the count at 74 and raises nothing. Only
        /// Add checks this limit.
        /// </summary>
        private const int AlertQueueMaxItemCount = 75; // At or above this count, the AlertQueueFull event is raised

        private readonly IFileOperations fileOperations;
        private readonly JsonSerializerSettings serializerSettings;

        /// <summary>
        /// Monitor locks are reentrant, which lets the mutating methods call EnumerateQueue and
        /// EnsureInitialized while already holding this lock. The lock belongs to this instance, so
        /// it only orders calls made through this object.
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// The event is raised from a thread-pool task after Add has copied the file, so handlers
        /// can run after Add has returned and outside the lock.
        /// </summary>
        public event EventHandler<AlertQueueFullEventArgs> AlertQueueFull;

        public GarsaviaAlertQueueDataAccess(IFileOperations fileOperations)
        {
            this.fileOperations = fileOperations;
            // Unindented output keeps each record on one line, which the readers need because they
            // split the file by lines.
            serializerSettings = JsonHelpers.GetSerializerSettings(Formatting.None);
            // Every path is rebuilt from BaseFolder on each call, so setting it later redirects
            // all following reads and writes.
            BaseFolder = LocalStorage.CacheFolder;
        }

        public string BaseFolder { get; set; }

        private string FilenameV1 => GetQueueFilename(AlertQueueCacheFilenameV1);

        /// <summary>
        /// Returns every declared AlertType value as an array, one per possible queue, whether or
        /// not that queue's file exists yet.
        /// </summary>
        public IReadOnlyList<AlertType> GetQueueTypes()
        {
            return GetAlertTypes().ToArray();
        }

        public void Upsert(AlertType queueType, AlertSubjectCompromisedUserData data)
        {
            lock (syncObj)
            {
                // We write to a temp file
                string tempFilename = fileOperations.CreateTempFile(false);
                // The temp file is deleted in finally. If enumeration or writing throws, the copy
                // is never reached and the real queue file stays as it was.
                try
                {
                    // Initializing the temp file gives it a version header. If it is empty or
                    // missing it reads as schema 0, is deleted, and is recreated with the header,
                    // so the records below are appended after it.
                    EnsureInitialized(tempFilename);

                    // Since we can't remove or insert in the middle in this format, we have to write the entire file
                    using (Stream output = fileOperations.OpenFile(tempFilename, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (StreamWriter writer = new StreamWriter(output))
                    {
                        bool updated = false;

                        // EnumerateQueue re-enters the lock and reads the real file while this
                        // writer fills the temp file. Every record whose username matches is
                        // replaced by data, so duplicates each become a copy of it. Other records
                        // are written back unchanged and in their original order.
                        EnumerateQueue(queueType, item =>
                        {
                            if (string.Equals(data.Username, item.Username, StringComparison.OrdinalIgnoreCase))
                            {
                                WriteQueueItem(writer, data);
                                updated = true;
                            }
                            else
                            {
                                WriteQueueItem(writer, item);
                            }

                            return true; // Continue enumeration
                        }, CancellationToken.None);

                        // Add new item at the end
                        if (!updated)
                        {
                            // This is reached only when no record matched, and the new record goes
                            // last.
                            WriteQueueItem(writer, data);
                        }

                        writer.Flush();
                    }

                    // Copy temp file to the real one
                    fileOperations.CopyFile(tempFilename, GetQueueFilename(queueType), true);
                }
                finally
                {
                    fileOperations.DeleteFile(tempFilename);
                }
            }
        }

        /// <summary>
        /// Appends data only if no record with the same username exists, and returns whether it
        /// did. Unlike Upsert, an existing record is kept unchanged. count ends as the number of
        /// records in the rewritten file.
        /// </summary>
        public bool Add(AlertType queueType, AlertSubjectCompromisedUserData data)
        {
            lock (syncObj)
            {
                // We write to a temp file
                string tempFilename = fileOperations.CreateTempFile(false);
                try
                {
                    int count = 0;
                    bool added = false;
                    EnsureInitialized(tempFilename);

                    // Since we can't remove or insert in the middle in this format, we have to write the entire file
                    using (Stream output = fileOperations.OpenFile(tempFilename, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (StreamWriter writer = new StreamWriter(output))
                    {
                        bool exists = false;
                        EnumerateQueue(queueType, item =>
                        {
                            if (string.Equals(data.Username, item.Username, StringComparison.OrdinalIgnoreCase))
                            {
                                exists = true;
                            }

                            WriteQueueItem(writer, item);
                            // Every existing record is counted, including a matching one, so count
                            // reflects the full queue size.
                            count++;

                            return true; // Continue enumeration
                        }, CancellationToken.None);

                        // Add new item at the end
                        if (!exists)
                        {
                            WriteQueueItem(writer, data);
                            count++;
                            added = true;
                        }

                        writer.Flush();
                    }

                    // Copy temp file to the real one
                    fileOperations.CopyFile(tempFilename, GetQueueFilename(queueType), true);

                    // If we exceed the item count threshold, alert the consumer
                    Task.Run(() =>
                    {
                        // count was fixed before the task started. The threshold check runs inside
                        // the task, so the event may fire after Add has returned.
                        if (count >= AlertQueueMaxItemCount)
                        {
                            AlertQueueFull?.Invoke(this, new AlertQueueFullEventArgs(queueType, count));
                        }
                    });

                    return added;
                }
                finally
                {
                    fileOperations.DeleteFile(tempFilename);
                }
            }
        }

        /// <summary>
        /// Returns the first record whose username matches ignoring case and stops the scan there.
        /// It returns null when nothing matches or the queue is empty.
        /// </summary>
        public AlertSubjectCompromisedUserData GetOneItem(AlertType alertType, string username)
        {
            AlertSubjectCompromisedUserData result = null;
            EnumerateQueue(alertType, data => 
            {
                if (!string.Equals(username, data.Username, StringComparison.OrdinalIgnoreCase))
                {
                    return true; // Continue enumeration
                }

                result = data;
                return false; // Stop enumeration
            }, CancellationToken.None);

            return result;
        }

        /// <summary>
        /// Rewrites the queue without every record matching username, not just the first one, and
        /// returns true if at least one was dropped. When nothing matches, the file is still
        /// rewritten with the same records.
        /// </summary>
        public bool DeleteOneItem(AlertType queueType, string username)
        {
            lock (syncObj)
            {
                // We write to a temp file
                string tempFilename = fileOperations.CreateTempFile(false);
                try
                {
                    bool deleted = false;
                    EnsureInitialized(tempFilename);

                    // Since we can't remove or insert in the middle in this format, we have to write the entire file
                    using (Stream output = fileOperations.OpenFile(tempFilename, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (StreamWriter writer = new StreamWriter(output))
                    {
                        EnumerateQueue(queueType, item =>
                        {
                            if (!string.Equals(username, item.Username, StringComparison.OrdinalIgnoreCase))
                            {
                                WriteQueueItem(writer, item);
                            }
                            else
                            {
                                // Do not add item to result -- delete it
                                deleted = true;
                            }

                            return true; // Continue enumeration
                        }, CancellationToken.None);

                        writer.Flush();
                    }

                    // Copy temp file to the real one
                    fileOperations.CopyFile(tempFilename, GetQueueFilename(queueType), true);
                    return deleted;
                }
                finally
                {
                    fileOperations.DeleteFile(tempFilename);
                }
            }
        }

        /// <summary>
        /// Removes all records whose username is in usernames and returns how many records were
        /// dropped. Entries differing only by case collapse into one set entry, while several
        /// matching records each add to the count. Example: usernames a, A, b against records a, b,
        /// b, c deletes three records and leaves c.
        /// </summary>
        public int DeleteManyItems(AlertType queueType, IEnumerable<string> usernames)
        {
            lock (syncObj)
            {
                // Put into a fast HashSet for checks
                HashSet<string> usernameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // usernames is enumerated once, under the lock, before any file work begins.
                foreach (string user in usernames)
                {
                    usernameSet.Add(user);
                }

                // We write to a temp file
                string tempFilename = fileOperations.CreateTempFile(false);
                try
                {
                    int deleteCount = 0;
                    EnsureInitialized(tempFilename);

                    // Since we can't remove or insert in the middle in this format, we have to write the entire file
                    using (Stream output = fileOperations.OpenFile(tempFilename, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (StreamWriter writer = new StreamWriter(output))
                    {
                        EnumerateQueue(queueType, item =>
                        {
                            if (!usernameSet.Contains(item.Username))
                            {
                                WriteQueueItem(writer, item);
                            }
                            else
                            {
                                // Do not add item to result -- delete it
                                deleteCount++;
                            }

                            return true; // Continue enumeration
                        }, CancellationToken.None);

                        writer.Flush();
                    }

                    // Copy temp file to the real one
                    fileOperations.CopyFile(tempFilename, GetQueueFilename(queueType), true);
                    return deleteCount;
                }
                finally
                {
                    fileOperations.DeleteFile(tempFilename);
                }
            }
        }

        /// <summary>
        /// Counts non-blank lines after the header without parsing them. A line that deserializes
        /// to null still counts here, although EnumerateQueue skips it.
        /// </summary>
        public int CountQueueItems(AlertType queueType)
        {
            lock (syncObj)
            {
                int itemCount = 0;
                string filename = GetQueueFilename(queueType);
                EnsureInitialized(filename);

                using (Stream input = fileOperations.OpenFile(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(input))
                {
                    // Empty detection
                    if (reader.EndOfStream)
                    {
                        return itemCount;
                    }

                    // File header
                    reader.ReadLine();

                    // Items
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        itemCount++;
                    }
                }

                return itemCount;
            }
        }

        /// <summary>
        /// Calls itemFound for each non-null record in file order until it returns false or
        /// cancelToken is cancelled. The lock is held for the whole scan, including every callback,
        /// so a callback may call back into this object on the same thread while other threads
        /// wait.
        /// </summary>
        public void EnumerateQueue(AlertType queueType, Func<AlertSubjectCompromisedUserData, bool> itemFound, CancellationToken cancelToken)
        {
            lock (syncObj)
            {
                string filename = GetQueueFilename(queueType);
                EnsureInitialized(filename);

                using (Stream input = fileOperations.OpenFile(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(input))
                {
                    // Empty detection
                    if (reader.EndOfStream)
                    {
                        return;
                    }

                    // File header
                    reader.ReadLine();

                    // Items
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        // A line that is not valid JSON throws here and ends the enumeration. In
                        // the mutating methods this means the copy is skipped and the real file is
                        // left untouched.
                        AlertSubjectCompromisedUserData item = JsonConvert.DeserializeObject<AlertSubjectCompromisedUserData>(line, serializerSettings);
                        if (item != null)
                        {
                            // Exit if the consumer stops enumeration
                            if (!itemFound(item))
                            {
                                return;
                            }
                        }

                        // Exit if cancelled
                        if (cancelToken.IsCancellationRequested)
                        {
                            // Cancellation is checked only after a non-blank line, so it takes
                            // effect once the current record has already been passed to itemFound.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: the upgrade step may delete the file, and the existence step then
        /// recreates it with a fresh header.
        /// </summary>
        private void EnsureInitialized(string filename)
        {
            // Check for and handle upgrade
            CheckForAndHandleUpgrade(filename);

            // Ensure file exists
            EnsureCacheExists(filename);
        }

        /// <summary>
        /// Only creates the file. An existing file is left alone whatever its header, so
        /// BulkInsertAllQueues, which calls this directly, appends without any version check.
        /// </summary>
        private void EnsureCacheExists(string filename)
        {
            if (fileOperations.FileExists(filename))
            {
                return;
            }

            // File does not exist -- create a new one
            using (Stream output = fileOperations.OpenFile(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter writer = new StreamWriter(output))
            {
                WriteFileHeader(writer);

                writer.Flush();
            }
        }

        private void WriteFileHeader(StreamWriter writer)
        {
            // D3 pads the version to three digits, giving nine characters such as EAQ-V:002. That
            // is the exact length TryGetFileSchema requires.
            writer.WriteLine(string.Format("EAQ-V:{0:D3}", AlertQueueCacheVersionCurrent));
        }

        /// <summary>
        /// Writes one record per line, relying on the unindented settings to keep the JSON on a
        /// single line.
        /// </summary>
        private void WriteQueueItem(StreamWriter writer, AlertSubjectCompromisedUserData data)
        {
            string obj = JsonConvert.SerializeObject(data, serializerSettings);
            writer.WriteLine(obj);
        }

        /// <summary>
        /// Runs on every initialization. A legacy file, if present, is first imported into all
        /// queue files. Then the given file is deleted unless its header version lies in the
        /// accepted range. A missing file also reads as 0 and is passed to DeleteFile.
        /// </summary>
        private void CheckForAndHandleUpgrade(string filename)
        {
            lock (syncObj)
            {
                // Import any existing data
                if (fileOperations.FileExists(FilenameV1))
                {
                    ConvertV1ToCurrent();
                }

                // Check if the existing file is the right version -- if not, delete it
                int fileSchema = TryGetFileSchema(filename);
                if (fileSchema < 2 || fileSchema > AlertQueueCacheVersionCurrent)
                {
                    fileOperations.DeleteFile(filename);
                }
            }
        }

        /// <summary>
        /// Reads only the first line. It must be exactly nine characters, and the text from index 6
        /// on is parsed as the number, so EAQ-V:002 gives 2. A missing, empty, blank or
        /// wrong-length first line, or a non-numeric tail, gives 0. The prefix itself is not
        /// checked.
        /// </summary>
        private int TryGetFileSchema(string filename)
        {
            lock (syncObj)
            {
                if (fileOperations.FileExists(filename))
                {
                    using (Stream input = fileOperations.OpenFile(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (StreamReader reader = new StreamReader(input))
                    {
                        // Empty detection
                        if (reader.EndOfStream)
                        {
                            return 0;
                        }

                        // Check file first line. Format is EAQ-V:001, but we only care about the number portion
                        string firstLine = reader.ReadLine();
                        if (string.IsNullOrWhiteSpace(firstLine))
                        {
                            return 0;
                        }
                        if (firstLine.Length != 9)
                        {
                            return 0;
                        }
                        string numLine = firstLine.Substring(6);
                        if (int.TryParse(numLine, out int fileSchemaParsed))
                        {
                            return fileSchemaParsed;
                        }
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Reads the whole legacy JSON and resets NotifyAffectedUser to false on each non-null
        /// record. It then appends the records to each type's queue file and deletes the legacy
        /// file. The delete sits in finally, so the legacy file is removed even when reading or
        /// parsing throws, and the exception still propagates.
        /// </summary>
        private void ConvertV1ToCurrent()
        {
            try
            {
                // Import any existing data
                string cacheText = fileOperations.ReadAllText(FilenameV1);
                Dictionary<AlertType, List<AlertSubjectCompromisedUserData>> data = JsonConvert.DeserializeObject<Dictionary<AlertType, List<AlertSubjectCompromisedUserData>>>(cacheText, JsonHelpers.GetSerializerSettings(Formatting.Indented));

                foreach (KeyValuePair<AlertType, List<AlertSubjectCompromisedUserData>> pair in data)
                {
                    foreach (AlertSubjectCompromisedUserData item in pair.Value)
                    {
                        if (item == null)
                        {
                            continue;
                        }

                        // Default the notify status to false, in case it was not aware to begin with on v1
                        item.NotifyAffectedUser = false;
                    }
                }

                BulkInsertAllQueues(data);

                foreach (KeyValuePair<AlertType, List<AlertSubjectCompromisedUserData>> pair in data)
                {
                    pair.Value.Clear();
                }
                data.Clear();
            }

            finally
            {
                fileOperations.DeleteFile(FilenameV1);
            }
        }

        /// <summary>
        /// Appends each type's list to its file after making sure the file has a header. It does
        /// not check for existing usernames, so an imported user already in a queue ends up there
        /// twice. Null entries are written as null lines, which EnumerateQueue skips.
        /// </summary>
        private void BulkInsertAllQueues(Dictionary<AlertType, List<AlertSubjectCompromisedUserData>> items)
        {
            lock (syncObj)
            {
                // Write through each queue file
                foreach (KeyValuePair<AlertType, List<AlertSubjectCompromisedUserData>> pair in items)
                {
                    // Insert each item into that queue's file
                    string filename = GetQueueFilename(pair.Key);
                    EnsureCacheExists(filename);
                    // FileShare.None keeps other openers out of the file while appending.
                    using (Stream output = fileOperations.OpenFile(filename, FileMode.Append, FileAccess.Write, FileShare.None))
                    using (StreamWriter writer = new StreamWriter(output))
                    {
                        foreach (AlertSubjectCompromisedUserData item in pair.Value)
                        {
                            WriteQueueItem(writer, item);
                        }

                        writer.Flush();
                    }
                }
            }
        }

        private IEnumerable<AlertType> GetAlertTypes()
        {
            Array values = Enum.GetValues(typeof(AlertType));
            foreach (object value in values)
            {
                yield return (AlertType)value;
            }
        }

        /// <summary>
        /// Get a queue filename from an alert type.
        /// </summary>
        private string GetQueueFilename(AlertType queueType)
        {
            // The enum member's name forms the filename. Renaming an AlertType member therefore
            // points that queue at a different file, and the old file is no longer read.
            return GetQueueFilename(string.Format("{0}.eaq", queueType));
        }

        /// <summary>
        /// Get queue filename from a queue filename literal 
        /// </summary>
        private string GetQueueFilename(string filenameNoPath)
        {
            // Creates BaseFolder on demand at every path lookup, so callers need not prepare it.
            string cacheFolderPath = BaseFolder;
            if (!fileOperations.DirectoryExists(cacheFolderPath))
            {
                fileOperations.CreateDirectory(cacheFolderPath);
            }

            return Path.Combine(cacheFolderPath, filenameNoPath);
        }
    }
}
