using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    public interface IActiveDirectoryStorageReader : IDisposable
    {
        bool IsOpen { get; }
        void Open(string ldapQuery);
        void Close();
        IEnumerable<string> GetChildren(IManualResetEvent cancelEvent);
        IEnumerable<string> GetChildren(string schemaClass, IManualResetEvent cancelEvent);
        string Read(string propertyName);
        T Read<T>(string propertyName) where T : class;
    }
}
