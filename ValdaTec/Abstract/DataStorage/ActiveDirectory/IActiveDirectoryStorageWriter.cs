using System;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    public interface IActiveDirectoryStorageWriter : IDisposable
    {
        bool IsOpen { get; }
        void Open(string ldapQuery);
        void Close();
        void Create(string ldapQuery);
        void CreateDynamic(string ldapQuery);
        void Delete(string ldapQuery);
        void DeleteDynamic(string ldapQuery);
        void Write(string propertyName, string data);
        void Write<T>(string propertyName, T data) where T : class;
    }
}
