using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ValdaTec.Concrete;
using ValdaTec.Concrete.ActiveDirectory.Services;
using ValdaTec.Concrete.Crypto;
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    public class BlobSplitJoinTests
    {
        private const int OneMiB = 1048576;
        private const string BlobDn = "CN=Blob,CN=Garsavia,CN=System,DC=garsavia,DC=test";

        public class Payload
        {
            public string Text { get; set; }
        }

        private readonly InMemoryDirectory directory = new InMemoryDirectory();

        private AdBlobWriter Writer() => new AdBlobWriter(new AsymmetricEncryptionProvider(), directory.AsProvider(),
            new ManualClock(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)), new AdBlobSplitter(), new DataHasher(), null);

        private AdBlobReader Reader() => new AdBlobReader(new AsymmetricEncryptionProvider(), directory.AsProvider(), new AdBlobJoiner(), new DataHasher(), new LoggerService());

        [Fact]
        public void PayloadOverOneMiBSplitsIntoOrderedSegmentsAndJoinsInOrder()
        {
            var text = new string('x', 2 * OneMiB + 10);
            var segments = new AdBlobSplitter().SplitBlobIntoSegments(Encoding.UTF8.GetBytes(text), OneMiB);

            Assert.Equal(new[] { "00001|1|1048576", "00002|2|1048576", "00003|3|10" }, segments.Select(x => $"{x.Info.Name}|{x.Info.Order}|{x.Info.Size}"));
            Assert.Equal(text, new AdBlobJoiner().JoinSegmentsIntoBlob(segments.AsEnumerable().Reverse()));
        }

        [Fact]
        public void MultiByteCharacterOnASegmentBoundarySurvives()
        {
            var segments = new AdBlobSplitter().SplitBlobIntoSegments(Encoding.UTF8.GetBytes("aé"), 2);

            Assert.Equal("aé", new AdBlobJoiner().JoinSegmentsIntoBlob(segments));
        }

        [Fact]
        public void WrittenBlobHasManifestWithHashAndReadsBackUntilASegmentIsDamaged()
        {
            var payload = new Payload { Text = new string('y', OneMiB + 100) };
            Writer().WriteBlob(BlobDn, payload);

            var manifest = JsonConvert.DeserializeObject<GarsaviaAdDataManifest>(directory.GetUrl(BlobDn));
            Assert.True(manifest.WriteComplete);
            Assert.Equal(new[] { "00001", "00002" }, manifest.Segments.Select(x => x.Name));
            Assert.Equal(new DataHasher().calcSHA256HashHex(JsonConvert.SerializeObject(payload)), manifest.Sha2);
            Assert.Equal(payload.Text, Reader().ReadBlob<Payload>(BlobDn).Text);

            var segmentDn = "CN=00002," + BlobDn;
            directory.SetUrl(segmentDn, "z" + directory.GetUrl(segmentDn).Substring(1));
            Assert.Null(Reader().ReadBlob<Payload>(BlobDn));
        }

        [Fact]
        public void EncryptedBlobIsStoredEncryptedAndReadsBackWithThisServersKey()
        {
            var publicKey = new AsymmetricEncryptionProvider().ExportPublicKeyToPem();
            Writer().WriteEncryptedBlob(BlobDn, publicKey, new Payload { Text = "secret" });

            Assert.DoesNotContain("secret", directory.GetUrl("CN=00001," + BlobDn));
            Assert.Equal("secret", Reader().ReadEncryptedBlob<Payload>(directory.Get(BlobDn)).Text);
        }
    }
}
