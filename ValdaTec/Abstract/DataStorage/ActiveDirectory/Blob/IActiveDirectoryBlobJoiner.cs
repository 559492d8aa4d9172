using System.Collections.Generic;
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Blob
{
    public interface IActiveDirectoryBlobJoiner
    {
        string JoinSegmentsIntoBlob(IEnumerable<GarsaviaAdDataBlobSegment> segments);
    }
}
