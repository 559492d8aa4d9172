/*
 * Keeps service health flags in a JSON record on local disk and reads it fresh on every access
 * instead of caching it. Every getter, GetValue, SetValue and PerformGatedRead holds one lock, so
 * a read-modify-write cannot interleave with another access through this instance. If loading
 * yields null, a default record is used instead.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Blob;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using System;
using System.IO;

namespace ValdaTec.Concrete
{
    public class ServiceHealthStatus : IServiceHealthStatus
    {
        private const string StorageKey = "ServiceHealthStatus.json";
        private readonly ILocalBlobStorage blobStorage;
        private readonly IFileOperations fileOperations;
        /// <summary>
        /// C# lock is reentrant for the same thread, so Reset locking again while ReadRecord runs
        /// under an outer lock does not deadlock.
        /// </summary>
        private readonly object syncObject = new object();

        public ServiceHealthStatus(ILocalBlobStorage blobStorage, IFileOperations fileOperations)
        {
            this.blobStorage = blobStorage;
            this.fileOperations = fileOperations;
        }

        public bool AreApisReachable
        {
            // Reachable only when both API flags are true.
            get => GetValue(x => x.GarsaviaAdApiReachable && x.GarsaviaApiReachable);
        }

        public bool IsActiveDirectoryAvailable
        {
            get => GetValue(x => x.ActiveDirectoryAvailable);
        }

        public ApiKeyStatus KeyStatus
        {
            get => GetValue(x => x.KeyStatus);
        }

        public DateTime? LastErrorTime
        {
            get => GetValue(x => x.LastErrorTime);
        }

        public bool DacQueueIsStalled
        {
            get => GetValue(x => x.DacQueueIsStalled);
        }

        public void PerformGatedRead(Action<Func<ServiceHealthStatusData>> readAction)
        {
            lock (syncObject)
            {
                // The caller receives ReadRecord itself and can reload several times while the
                // lock keeps other callers of this instance out.
                readAction(ReadRecord);
            }
        }

        public T GetValue<T>(Func<ServiceHealthStatusData, T> getter)
        {
            lock (syncObject)
            {
                var record = ReadRecord();
                return getter(record);
            }
        }

        public void SetValue(Action<ServiceHealthStatusData> setter)
        {
            lock (syncObject)
            {
                var record = ReadRecord();
                setter(record);
                // Edits exist only in the loaded copy until written back; the first SetValue after
                // a reset creates the file.
                WriteRecord(record);
            }
        }

        private void Reset()
        {
            lock (syncObject)
            {
                var fileName = GetDataFilename();
                if (fileOperations.FileExists(fileName))
                {
                    fileOperations.DeleteFile(fileName);
                }
            }
        }

        private string GetDataFilename()
        {
            return Path.Combine(Constants.LocalStorage.CurrentAppDataFolder, StorageKey);
        }

        private ServiceHealthStatusData ReadRecord()
        {
            var fileName = GetDataFilename();
            var result = blobStorage.LoadFile<ServiceHealthStatusData>(fileName, decrypt: false);

            // A null load deletes any leftover file and returns a default record that is not saved
            // until SetValue runs.
            if (result == null)
            {
                Reset();
                result = new ServiceHealthStatusData();
            }

            return result;
        }

        private void WriteRecord(ServiceHealthStatusData record)
        {
            var fileName = GetDataFilename();
            // Saved unencrypted to match the unencrypted load in ReadRecord.
            blobStorage.SaveFile<ServiceHealthStatusData>(fileName, record, encrypt: false);
        }
    }
}
