/*
 * Wraps file and directory access, ACL grants, temp files and version info; the retrying read and
 * write overloads take an attempt count and a delay, and an event reports exceptions raised by
 * operation attempts.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IFileOperations
    {
        event EventHandler<FileOperationAttemptExceptionEventArgs> OnOperationAttemptException;

        /// <summary>
        /// Grants full access on a directory to the given SID.
        /// </summary>
        void GrantFullAccessToDirectory(string path, SecurityIdentifier subjectSid);

        /// <summary>
        /// These overloads combine an optional DirectorySecurity and optional FileAttributes for
        /// the new directory.
        /// </summary>
        void CreateDirectory(string path);
        void CreateDirectory(string path, FileAttributes attributes);
        void CreateDirectory(string path, DirectorySecurity security);
        void CreateDirectory(string path, DirectorySecurity security, FileAttributes attributes);

        bool DirectoryExists(string path);

        void DeleteDirectory(string path, bool recurse);
        /// <summary>
        /// The Try variants return a bool, unlike their void counterparts.
        /// </summary>
        bool TryDeleteDirectory(string path, bool recurse);

        void DeleteFile(string path);
        bool TryDeleteFile(string path);

        bool FileExists(string path);
        void Move(string pathFrom, string pathTo);

        string[] GetFiles(string path);
        /// <summary>
        /// This overload takes a pattern and a SearchOption, as Directory.GetFiles does.
        /// </summary>
        string[] GetFiles(string path, string searchPattern, SearchOption option);
        string[] GetDirectories(string path);
        string[] GetDirectories(string path, string searchPattern, SearchOption option);

        DateTime GetCreationTimeOfFile(string path);
        DateTime GetLastWriteTimeOfFile(string path);
        Stream OpenFile(string path, FileMode mode, FileAccess access);
        /// <summary>
        /// Adds a FileShare argument to the basic open overload.
        /// </summary>
        Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share);

        FileAttributes GetDirectoryAttributes(string path);
        void SetDirectoryAttributes(string path, FileAttributes attributes);

        FileAttributes GetFileAttributes(string path);
        void SetFileAttributes(string path, FileAttributes attributes);

        /// <summary>
        /// delete defaults to false, and the temp file's path is returned as a string.
        /// </summary>
        string CreateTempFile(bool delete = false);
        string CreateTempDirectory();

        void CopyFile(string fromPath, string toPath, bool overwrite);

        string ReadAllText(string path);
        /// <summary>
        /// This overload adds an attempt count and a delay between attempts.
        /// </summary>
        string ReadAllText(string path, int maxAttempts, TimeSpan delayBetweenAttempt);

        byte[] ReadAllBytes(string path);
        byte[] ReadAllBytes(string path, int maxAttempts, TimeSpan delayBetweenAttempt);

        void WriteAllText(string path, string contents);
        void WriteAllText(string path, string contents, int maxAttempts, TimeSpan delayBetweenAttempts);

        void WriteAllBytes(string path, byte[] contents);
        void WriteAllBytes(string path, byte[] contents, int maxAttempts, TimeSpan delayBetweenAttempts);

        /// <summary>
        /// Returns the framework's FileVersionInfo for an executable file name.
        /// </summary>
        System.Diagnostics.FileVersionInfo GetExecutableVersionInfo(string filename);
    }
}
