/*
 * Rebuilds one string from stored blob segments by sorting them on their order number and joining
 * their data; an empty segment list yields an empty string.
 */
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Blob;
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Blob
{
    public class ActiveDirectoryBlobJoiner : IActiveDirectoryBlobJoiner
    {
        public string JoinSegmentsIntoBlob(IEnumerable<GarsaviaAdDataBlobSegment> segments)
        {
            StringBuilder builder = new StringBuilder();
            // OrderBy is stable, so segments with equal order keep their input order.
            IEnumerable<string> segmentData = segments.OrderBy(x => x.Info.Order).Select(x => x.Data);
            foreach (string data in segmentData)
            { builder.Append(data); }
            string result = builder.ToString();
            return result;
        }
    }
}
