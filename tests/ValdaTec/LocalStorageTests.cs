using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValdaTec.Concrete.Crypto;
using ValdaTec.Concrete.DataStorage.Local;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    public class LocalStorageTests : IDisposable
    {
        public class Credential
        {
            public string Hash { get; set; }
        }

        private readonly string tempFolder = Path.Combine(Path.GetTempPath(), "garsavia-tests-" + Guid.NewGuid().ToString("N"));
        private readonly LocalDataStore store;

        public LocalStorageTests()
        {
            store = new LocalDataStore(Path.Combine(tempFolder, "S"));
        }

        public void Dispose()
        {
            if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true);
        }

        private void Write(string name, string text)
        {
            using (var stream = store.OpenFile(name, FileMode.Create, FileAccess.Write))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private string Read(string name)
        {
            using (var reader = new StreamReader(store.OpenFile(name, FileMode.Open, FileAccess.Read))) return reader.ReadToEnd();
        }

        [Fact]
        public void FilesWrittenInNewFoldersReadBackAndAreFoundByPattern()
        {
            Write(@"U\ab\user1.dat", "one");
            Write("U/cd/user2.dat", "two");
            Write("U/cd/notes.txt", "three");

            Assert.Equal("one", Read("U/ab/user1.dat"));
            Assert.Equal(new[] { "U/ab/user1.dat", "U/cd/user2.dat" }, store.GetFileNames("U/*/user?.dat"));
            Assert.Equal(new[] { "U/ab/user1.dat", "U/cd/user2.dat" }, store.GetFileNames("**/*.dat"));
            Assert.Equal(new[] { "U/ab", "U/cd" }, store.GetDirectoryNames("U/*"));
            Assert.Equal(new[] { "U/ab/user1.dat", "U/cd/notes.txt", "U/cd/user2.dat" }, store.GetAllFileNames("U"));
        }

        [Fact]
        public void SkipMarkerIsNoUserCredential()
        {
            Write("U/ab/.skip", "");
            Assert.False(store.HasAtLeastOneUserCredential());

            Write("U/ab/user1.dat", "one");
            Assert.True(store.HasAtLeastOneUserCredential());
        }

        [Fact]
        public void CleanUpRemovesEmptyFoldersAndTheEmptiedStore()
        {
            Write("U/ab/user1.dat", "one");
            store.CreateDirectory("U/empty/deeper");

            store.CleanUp();
            Assert.False(store.DirectoryExists("U/empty"));
            Assert.True(store.FileExists("U/ab/user1.dat"));

            store.DeleteFile("U/ab/user1.dat");
            store.CleanUp();
            Assert.False(Directory.Exists(store.StoreRoot));
        }

        [Fact]
        public void ClearDataStoreEmptiesOnlyTheGivenFolder()
        {
            Write("U/ab/user1.dat", "one");
            Write("P/policy.dat", "policy");

            Assert.True(store.ClearDataStore("U"));
            Assert.Empty(store.GetAllFileNames("U"));
            Assert.True(store.FileExists("P/policy.dat"));
        }

        [Fact]
        public void NamesOutsideTheStoreAreRejected()
        {
            Assert.Throws<ArgumentException>(() => store.FileExists("../outside.dat"));
        }

        [Fact]
        public void SiblingFolderWithSamePrefixIsOutsideTheStore()
        {
            Assert.Throws<ArgumentException>(() => store.FileExists("../S2/outside.dat"));
        }

        [Fact]
        public void SecureRecordsReadBackOnlyWithTheirKeyAndCanBeRemoved()
        {
            var secure = new SecureDataStorage(store, new DataProtectionProvider(new DpapiWrapper()));
            var key = Encoding.UTF8.GetBytes("user-key");

            secure.WriteData("U/ab/user1.dat", new Credential { Hash = "0123abcd" }, key);

            Assert.DoesNotContain("0123abcd", Read("U/ab/user1.dat"));
            Assert.Equal("0123abcd", secure.ReadData<Credential>("U/ab/user1.dat", key).Hash);
            Assert.ThrowsAny<CryptographicException>(() => secure.ReadData<Credential>("U/ab/user1.dat", Encoding.UTF8.GetBytes("other")));
            Assert.True(secure.Remove("U/ab/user1.dat"));
            Assert.False(secure.Remove("U/ab/user1.dat"));
            Assert.Null(secure.ReadData<Credential>("U/ab/user1.dat", key));
        }
    }
}
