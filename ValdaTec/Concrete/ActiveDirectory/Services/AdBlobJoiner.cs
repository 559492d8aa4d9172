/*
 * Rebuilds one string from the stored blob segments by sorting them on their recorded order and
 * concatenating their text, undoing what the splitter does.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    public class AdBlobJoiner : IAdBlobJoiner
    {
        public string JoinSegmentsIntoBlob(IEnumerable<GarsaviaAdDataBlobSegment> segments)
        {
            StringBuilder builder = new StringBuilder();

            // Input order is ignored: segments passed in as orders 2, 1, 3 come out as the data of
            // 1, then 2, then 3.
            var segmentStrings = segments.OrderBy(x => x.Info.Order).Select(x => x.Data);

            foreach (var segment in segmentStrings)
            {
                builder.Append(segment);
            }

            string blobString = builder.ToString();

            return blobString;
        }
    }
}
