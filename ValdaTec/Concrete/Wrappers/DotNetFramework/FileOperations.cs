using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// File system access through System.IO; the overloads taking a number of attempts retry on I/O and access
    /// errors, raising <see cref="OnOperationAttemptException"/> for each failed attempt.
    /// </summary>
    public class FileOperations : IFileOperations
    {
        public event EventHandler<FileOperationAttemptExceptionEventArgs> OnOperationAttemptException;

        public void GrantFullAccessToDirectory(string path, SecurityIdentifier subjectSid)
        {
            var directoryInfo = new DirectoryInfo(path);
            var security = directoryInfo.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(subjectSid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
            directoryInfo.SetAccessControl(security);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void CreateDirectory(string path, FileAttributes attributes)
        {
            var directoryInfo = Directory.CreateDirectory(path);
            directoryInfo.Attributes |= attributes;
        }

        public void CreateDirectory(string path, DirectorySecurity security)
        {
            Directory.CreateDirectory(path, security);
        }

        public void CreateDirectory(string path, DirectorySecurity security, FileAttributes attributes)
        {
            var directoryInfo = Directory.CreateDirectory(path, security);
            directoryInfo.Attributes |= attributes;
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void DeleteDirectory(string path, bool recurse)
        {
            Directory.Delete(path, recurse);
        }

        public bool TryDeleteDirectory(string path, bool recurse)
        {
            try
            {
                if (!Directory.Exists(path)) return false;
                Directory.Delete(path, recurse);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public bool TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void Move(string pathFrom, string pathTo)
        {
            File.Move(pathFrom, pathTo);
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption option)
        {
            return Directory.GetFiles(path, searchPattern, option);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public string[] GetDirectories(string path, string searchPattern, SearchOption option)
        {
            return Directory.GetDirectories(path, searchPattern, option);
        }

        public DateTime GetCreationTimeOfFile(string path)
        {
            return File.GetCreationTime(path);
        }

        public DateTime GetLastWriteTimeOfFile(string path)
        {
            return File.GetLastWriteTime(path);
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access)
        {
            return File.Open(path, mode, access);
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(path, mode, access, share);
        }

        public FileAttributes GetDirectoryAttributes(string path)
        {
            return new DirectoryInfo(path).Attributes;
        }

        public void SetDirectoryAttributes(string path, FileAttributes attributes)
        {
            new DirectoryInfo(path).Attributes = attributes;
        }

        public FileAttributes GetFileAttributes(string path)
        {
            return File.GetAttributes(path);
        }

        public void SetFileAttributes(string path, FileAttributes attributes)
        {
            File.SetAttributes(path, attributes);
        }

        public string CreateTempFile(bool delete = false)
        {
            var filename = Path.GetTempFileName();
            if (delete) File.Delete(filename);
            return filename;
        }

        public string CreateTempDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        public void CopyFile(string fromPath, string toPath, bool overwrite)
        {
            File.Copy(fromPath, toPath, overwrite);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public string ReadAllText(string path, int maxAttempts, TimeSpan delayBetweenAttempt)
        {
            return Attempt(path, maxAttempts, delayBetweenAttempt, () => File.ReadAllText(path));
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public byte[] ReadAllBytes(string path, int maxAttempts, TimeSpan delayBetweenAttempt)
        {
            return Attempt(path, maxAttempts, delayBetweenAttempt, () => File.ReadAllBytes(path));
        }

        public void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        public void WriteAllText(string path, string contents, int maxAttempts, TimeSpan delayBetweenAttempts)
        {
            Attempt(path, maxAttempts, delayBetweenAttempts, () =>
            {
                File.WriteAllText(path, contents);
                return true;
            });
        }

        public void WriteAllBytes(string path, byte[] contents)
        {
            File.WriteAllBytes(path, contents);
        }

        public void WriteAllBytes(string path, byte[] contents, int maxAttempts, TimeSpan delayBetweenAttempts)
        {
            Attempt(path, maxAttempts, delayBetweenAttempts, () =>
            {
                File.WriteAllBytes(path, contents);
                return true;
            });
        }

        public FileVersionInfo GetExecutableVersionInfo(string filename)
        {
            return FileVersionInfo.GetVersionInfo(filename);
        }

        private T Attempt<T>(string path, int maxAttempts, TimeSpan delayBetweenAttempts, Func<T> operation,
            [CallerMemberName] string callsite = null)
        {
            if (maxAttempts < 1) maxAttempts = 1;

            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return operation();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    OnOperationAttemptException?.Invoke(this,
                        new FileOperationAttemptExceptionEventArgs(callsite, path, attempt, maxAttempts, ex));

                    if (attempt >= maxAttempts) throw;

                    Thread.Sleep(delayBetweenAttempts);
                }
            }
        }
    }
}
