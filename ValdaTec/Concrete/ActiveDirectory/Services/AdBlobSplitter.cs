using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Implementation of the <see cref="IAdBlobSplitter"/> interface.
    /// </summary>
    public class AdBlobSplitter : IAdBlobSplitter
    {
        /// <summary>
        /// Splits the given BLOB into the respective value segments for storage in Active Directory.
        /// </summary>
        /// <param name="blobBytes">
        /// Input BLOB to split.
        /// </param>
        /// <param name="maxSegmentsize">
        /// Maximum segment size allowed.
        /// </param>
        /// <returns>
        /// An enumerable sequence of segment values that represent the blob split into at-most chunks of <paramref name="maxSegmentsize" />.
        /// </returns>
        public List<GarsaviaAdDataBlobSegment> SplitBlobIntoSegments(byte[] blobBytes, int maxSegmentsize)
        {
            List<GarsaviaAdDataBlobSegment> segments = new List<GarsaviaAdDataBlobSegment>();

            using (MemoryStream blobStream = new MemoryStream(blobBytes))
            {
                int segNum = 0;

                while (blobStream.Position < blobStream.Length)
                {
                    long nextBufferSize = Math.Min((long)maxSegmentsize, blobStream.Length - blobStream.Position);
                    while (blobStream.Position + nextBufferSize < blobStream.Length && (blobBytes[blobStream.Position + nextBufferSize] & 0xC0) == 0x80) nextBufferSize--;
                    byte[] nextBuffer = new byte[nextBufferSize];

                    blobStream.Read(nextBuffer, 0, nextBuffer.Length);

                    string nextBufferUtf8String = Encoding.UTF8.GetString(nextBuffer);

                    //Segment names are the order zero padded to 5 digits
                    int order = segNum + 1;


                    segments.Add(new GarsaviaAdDataBlobSegment()
                    {
                        Info = new GarsaviaAdDataBlobSegmentInfo()
                        {
                            Name = order.ToString("D5"),
                            Order = order,
                            Size = nextBufferUtf8String.Length
                        },
                        Data = nextBufferUtf8String
                    });

                    segNum++;
                }
            }

            return segments;
        }
    }
}
