using System;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    public interface IDynamicAdObjectHelper
    {
        void CreateDynamicContainer(string dn, TimeSpan entryTtl);
        void DeleteDynamicContainer(string dn);
        void UpdateEntryTtl(string dn, TimeSpan newEntryTtl);
    }
}
