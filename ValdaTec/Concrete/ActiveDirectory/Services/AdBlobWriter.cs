/*
 * Serializes an object to JSON, optionally encrypts it with a peer's public key, and stores it in
 * the directory as a manifest entry plus child segment entries. Both write paths follow the same
 * steps. They hash the final bytes, split them into segments, and build a manifest from the
 * segment infos. They then write the manifest, write each segment under the manifest's DN as
 * CN=<segment name>, and rewrite the manifest with WriteComplete set to true. SoftDeleteBlob
 * reverses this: it empties the manifest first, then clears each listed segment's url attribute
 * and releases the temporary container.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    public class AdBlobWriter : IAdBlobWriter
    {
        private readonly IAsymmetricEncryptionProvider asymmetricEncryptionProvider;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IAdBlobSplitter blobSplitter;
        private readonly IDataHasher hasher;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;

        public AdBlobWriter(IAsymmetricEncryptionProvider asymmetricEncryptionProvider,
            IAdDataAccessProvider adDataAccessProvider,
            IDateTimeProvider dateTimeProvider,
            IAdBlobSplitter blobSplitter,
            IDataHasher hasher,
            IAdTemporaryStorageProvider temporaryStorageProvider)
        {
            this.asymmetricEncryptionProvider = asymmetricEncryptionProvider;
            this.adDataAccessProvider = adDataAccessProvider;
            this.dateTimeProvider = dateTimeProvider;
            this.blobSplitter = blobSplitter;
            this.hasher = hasher;
            this.temporaryStorageProvider = temporaryStorageProvider;
        }

        /// <summary>
        /// The object is stored as plain UTF-8 JSON bytes and nothing is encrypted; segment entries
        /// are not created first, so they are expected to be writable as they are.
        /// </summary>
        public void WriteBlob<T>(string dn, T data) where T : class, new()
        {
            this.WriteBlobInternal(dn, data);
        }

        /// <summary>
        /// Segment entries are written into existing directory objects; compare
        /// WriteEncryptedBlobDynamic, which creates each segment entry first.
        /// </summary>
        public void WriteEncryptedBlob<T>(string ldapPath, string otherServerPublicKey, T data) where T : class, new()
        {
            this.WriteEncryptedBlobInternal(ldapPath, otherServerPublicKey, data, false);
        }

        /// <summary>
        /// Same as WriteEncryptedBlob, except that each segment entry is first created through
        /// CreateDynamicContainer before its url attribute is set.
        /// </summary>
        public void WriteEncryptedBlobDynamic<T>(string ldapPath, string otherServerPublicKey, T data) where T : class, new()
        {
            this.WriteEncryptedBlobInternal(ldapPath, otherServerPublicKey, data, true);
        }

        public void SoftDeleteBlob(string dn)
        {
            var manifest = adDataAccessProvider.ReadUrlPayload<GarsaviaAdDataManifest>(dn);

            if (manifest != null)
            {
                // The old segment list is copied out before the manifest's list is replaced, so
                // the names are still known for ClearBlobSegmentNodes below.
                var segments = manifest.Segments.ToArray();
                manifest.WriteComplete = false;
                manifest.Segments = new GarsaviaAdDataBlobSegmentInfo[0];
                manifest.BlobSize = 0;
                manifest.Sha2 = string.Empty;
                // The emptied manifest, with WriteComplete false, BlobSize 0 and no segments, is
                // saved before any segment is touched, so a reader never sees a complete manifest
                // pointing at cleared segments.
                adDataAccessProvider.WriteUrlPayload<GarsaviaAdDataManifest>(dn, manifest);
                // Segment entries are not deleted here; only the values of their url attribute are
                // removed.
                ClearBlobSegmentNodes(segments, dn);
                temporaryStorageProvider.ReleaseContainer(dn);
            }
        }

        private void WriteBlobInternal<T>(string ldapPath, T data) where T : class, new()
        {
            var otherDataRaw = JsonConvert.SerializeObject(data);
            var otherDataRawBytes = Encoding.UTF8.GetBytes(otherDataRaw);
            // The hash covers exactly the bytes that are split and stored, so the rejoined
            // segments can be checked against the manifest's Sha2.
            string fileHash = hasher.calcSHA256HashHex(otherDataRawBytes);
            List<GarsaviaAdDataBlobSegment> blobSegments = SplitBlobIntoSegments(otherDataRawBytes);
            var manifest = GenerateBlobManifest(blobSegments, fileHash);
            // The first manifest write lists the segments before they are stored. WriteComplete is
            // set only after every segment write returns. If a segment write throws, the second
            // manifest write never happens.
            WriteBlobManifestNode(manifest, ldapPath);
            WriteBlobSegmentNodes(blobSegments, ldapPath, isDynamic: false);
            manifest.WriteComplete = true;
            WriteBlobManifestNode(manifest, ldapPath);
        }

        private void WriteEncryptedBlobInternal<T>(string ldapPath, string otherServerPublicKey, T data, bool isDynamic) where T : class, new()
        {
            var blobBytes = EncryptBlob(otherServerPublicKey, data);
            // For encrypted blobs the hash is taken over the Base64 text bytes returned by
            // EncryptBlob, not over the raw ciphertext or the JSON.
            string fileHash = hasher.calcSHA256HashHex(blobBytes);
            List<GarsaviaAdDataBlobSegment> blobSegments = SplitBlobIntoSegments(blobBytes);
            var manifest = GenerateBlobManifest(blobSegments, fileHash);
            WriteBlobManifestNode(manifest, ldapPath);
            WriteBlobSegmentNodes(blobSegments, ldapPath, isDynamic);
            manifest.WriteComplete = true;
            WriteBlobManifestNode(manifest, ldapPath);
        }

        private void ClearBlobSegmentNodes(IReadOnlyList<GarsaviaAdDataBlobSegmentInfo> blobSegments, string manifestDn)
        {
            var manifestLdapPath = DistinguishedName.Create(manifestDn);
            foreach (GarsaviaAdDataBlobSegmentInfo segment in blobSegments)
            {
                // Segment DNs are rebuilt from the manifest DN and each segment name, the same way
                // WriteBlobSegmentNodes forms them when writing.
                var segmentLdapPath = manifestLdapPath.Append($"CN={segment.Name}");
                var dn = segmentLdapPath.ToString();
                // Passing the url attribute with an empty value array removes all of its values
                // from the entry.
                adDataAccessProvider.SetObjectAttributes(
                    dn,
                    new LdapDirectoryObjectAttribute("url", new ILdapDirectoryObjectAttributeValue[0])
                );
            }
        }

        private void WriteBlobSegmentNodes(List<GarsaviaAdDataBlobSegment> blobSegments, string manifestDn, bool isDynamic)
        {
            var manifestLdapPath = DistinguishedName.Create(manifestDn);
            foreach (var segment in blobSegments)
            {
                var segmentLdapPath = manifestLdapPath.Append($"CN={segment.Info.Name}");
                var dn = segmentLdapPath.ToString();

                if (isDynamic)
                {
                    // Dynamic containers are created only for the encrypted dynamic path; the
                    // other paths assume the segment entry can be written directly.
                    adDataAccessProvider.CreateDynamicContainer(dn);
                }

                // Each segment's data is written as a single string-kind value of the url
                // attribute, replacing whatever the entry held before.
                adDataAccessProvider.SetObjectAttributes(
                    dn,
                    new LdapDirectoryObjectAttribute("url", new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, segment.Data) })
                );
            }
        }

        private void WriteBlobManifestNode(GarsaviaAdDataManifest manifest, string manifestDn)
        {
            adDataAccessProvider.WriteUrlPayload<GarsaviaAdDataManifest>(manifestDn, manifest);
        }

        /// <summary>
        /// Create the manifest that tells how much data was written, how it's segmented, and what it's data hash is.
        /// </summary>
        private GarsaviaAdDataManifest GenerateBlobManifest(List<GarsaviaAdDataBlobSegment> blobSegments, string sha2) 
        {
            // BlobSize is the sum of the segment sizes; for example, segments of 1048576 and
            // 200000 bytes give 1248576. WriteComplete is not set here, and the callers set it
            // only after the segments are written.
            var manifest = new GarsaviaAdDataManifest
            {
                Timestamp = dateTimeProvider.Now,
                BlobSize = blobSegments.Sum(x => x.Info.Size),
                Segments = blobSegments.Select(x => x.Info).ToArray(),
                Sha2 = sha2
            };
            return manifest;
        }

        private List<GarsaviaAdDataBlobSegment> SplitBlobIntoSegments(byte[] blobBytes)
        {
            // 1048576 is 1024 × 1024 bytes, the segment size passed to the splitter.
            const int _1MB = 1048576;
            return blobSplitter.SplitBlobIntoSegments(blobBytes, _1MB);
        }

        private byte[] EncryptBlob<T>(string otherServerPublicKey, T data) where T : class, new()
        {
            var otherDataRaw = JsonConvert.SerializeObject(data);
            var otherDataRawBytes = Encoding.UTF8.GetBytes(otherDataRaw);
            byte[] otherDataEncryptedBytes = asymmetricEncryptionProvider.Encrypt(otherServerPublicKey, otherDataRawBytes);
            // The ciphertext is Base64-encoded and then UTF-8 encoded, so the stored bytes are
            // ASCII text that fits the string attribute values used for segments.
            string otherDataEncryptedBase64Utf8String = Convert.ToBase64String(otherDataEncryptedBytes);
            var otherDataEncryptedBase64Utf8Bytes = Encoding.UTF8.GetBytes(otherDataEncryptedBase64Utf8String);
            return otherDataEncryptedBase64Utf8Bytes;
        }
    }
}
