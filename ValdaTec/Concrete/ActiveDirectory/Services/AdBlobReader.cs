using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Reads blobs written by <see cref="AdBlobWriter"/>: the container's url holds the manifest, each segment is a
    /// child container (CN=00001, ...) whose url holds a chunk of the data. Returns null while the blob is incomplete.
    /// </summary>
    public class AdBlobReader : IAdBlobReader
    {
        private readonly IAsymmetricEncryptionProvider asymmetricEncryptionProvider;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdBlobJoiner blobJoiner;
        private readonly IDataHasher hasher;
        private readonly ILoggerService logger;

        public AdBlobReader(IAsymmetricEncryptionProvider asymmetricEncryptionProvider,
            IAdDataAccessProvider adDataAccessProvider,
            IAdBlobJoiner blobJoiner,
            IDataHasher hasher,
            ILoggerService logger)
        {
            this.asymmetricEncryptionProvider = asymmetricEncryptionProvider;
            this.adDataAccessProvider = adDataAccessProvider;
            this.blobJoiner = blobJoiner;
            this.hasher = hasher;
            this.logger = logger;
        }

        public T ReadBlob<T>(string dn) where T : class, new()
        {
            var record = adDataAccessProvider.GetObjectByDn(dn, new[] { "url" });

            return record == null ? null : ReadBlob<T>(record);
        }

        public T ReadBlob<T>(LdapDirectoryObject ldapRecord) where T : class, new()
        {
            var blob = ReadBlobString(ldapRecord);

            return blob == null ? null : JsonConvert.DeserializeObject<T>(blob);
        }

        public T ReadEncryptedBlob<T>(LdapDirectoryObject ldapRecord) where T : class, new()
        {
            var blob = ReadBlobString(ldapRecord);
            if (blob == null)
            {
                return null;
            }

            var encryptedBytes = Convert.FromBase64String(blob);
            var decryptedBytes = asymmetricEncryptionProvider.Decrypt(encryptedBytes);

            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(decryptedBytes));
        }

        private string ReadBlobString(LdapDirectoryObject ldapRecord)
        {
            if (ldapRecord == null)
            {
                return null;
            }

            var manifest = ldapRecord.Attributes["url"] != null
                ? ldapRecord.ReadUrlPayload<GarsaviaAdDataManifest>()
                : adDataAccessProvider.ReadUrlPayload<GarsaviaAdDataManifest>(ldapRecord.DistinguishedName);

            if (manifest == null || !manifest.WriteComplete || manifest.Segments == null)
            {
                return null;
            }

            var manifestDn = DistinguishedName.Create(ldapRecord.DistinguishedName);
            var segments = new List<GarsaviaAdDataBlobSegment>();

            foreach (var segmentInfo in manifest.Segments)
            {
                var segmentDn = manifestDn.Append(RelativeDistinguishedName.Create("CN", segmentInfo.Name)).ToString();
                var segmentRecord = adDataAccessProvider.GetObjectByDn(segmentDn, new[] { "url" });
                var data = segmentRecord?.Attributes["url"]?.Value?.AsString();

                if (data == null)
                {
                    logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, $"Blob segment {segmentDn} is missing; the blob at {ldapRecord.DistinguishedName} is not readable yet.");
                    return null;
                }

                segments.Add(new GarsaviaAdDataBlobSegment { Info = segmentInfo, Data = data });
            }

            var blob = blobJoiner.JoinSegmentsIntoBlob(segments);

            if (!string.IsNullOrWhiteSpace(manifest.Sha2))
            {
                var actualHash = hasher.calcSHA256HashHex(Encoding.UTF8.GetBytes(blob));
                if (!string.Equals(actualHash, manifest.Sha2, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, $"The blob at {ldapRecord.DistinguishedName} does not match its manifest hash; it is being rewritten or is damaged.");
                    return null;
                }
            }

            return blob;
        }
    }
}
