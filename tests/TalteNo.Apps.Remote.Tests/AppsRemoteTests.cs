/*
 * Checks the remote delegates against the app ApiServerFixture serves: entry listing, version
 * diffs, package content and its chunk filtering, chunk range merging, and the not-found and
 * password errors. Each test resolves the delegate it needs from the shared container through Get.
 * Package bytes are fetched straight over HTTP with range requests in Download, so the filtered
 * parts can be compared byte for byte with the whole package.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;
using Xunit;
using Assert = Xunit.Assert;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Apps.Remote.Tests
{
    /// <summary>
    /// The rules the install, update and repair jobs rest on in this part, against stubs/ApiServer
    /// (see ApiServerFixture for the app it serves).
    /// </summary>
    public class AppsRemoteTests : IClassFixture<ApiServerFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private static readonly AppPassword Password = new AppPassword(ApiServerFixture.Password);

        private readonly ApiServerFixture _server;

        public AppsRemoteTests(ApiServerFixture server)
        {
            _server = server;
        }

        private T Get<T>() => _server.Container.Resolve<T>();

        private static AppRemote NewRemote(string secret = ApiServerFixture.Secret) => new AppRemote(new AppSecret(secret), null);

        /// <summary>
        /// Expected unpack password for a version: Base64 of the UTF-8 bytes of the secret followed
        /// by the version id, e.g. "remote-app" and 2 give the Base64 of "remote-app2".
        /// </summary>
        private static string UnpackPassword(int versionId) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(ApiServerFixture.Secret + versionId));

        private static FilteredAppRemotePackageChunksRange Range(long start, long end) => new FilteredAppRemotePackageChunksRange(start, end);

        [Fact]
        public void VersionEntriesHoldDirsAndFilesWithTheSizesAndHashesOfTheSummary()
        {
            var entries = Get<GetAppRemoteVersionEntriesInfoDelegate>()(NewRemote(), new AppVersionId(2), None, null);

            // Directories come back as separate entries from files, with paths relative to the
            // version's files folder and in the asserted order.
            Assert.Equal(new[] {"dir", "newdir"}, entries.Where(x => x.DirInfo.HasValue).Select(x => x.DirInfo.Value.Path.Value));
            var files = entries.Where(x => x.FileInfo.HasValue).Select(x => x.FileInfo.Value).ToList();
            Assert.Equal(new[] {"a.txt", "b.txt", "dir/c.bin", "new.txt", "newdir/d.txt"}, files.Select(x => x.Path.Value));
            foreach (AppRemoteVersionFileInfo file in files)
            {
                var localPath = new Path(_server.FilePath(2, file.Path));
                Assert.Equal(new FileInfo(localPath).Length, (long) file.Size.Value);
                // The remote hash must equal the local xxHash of the source file computed with
                // seed 42.
                Assert.Equal(Get<GetFilexxHashDelegate>()(localPath, new xxHashSeed(42)).Value, file.Hash.Value.Value);
            }
        }

        [Fact]
        public void DiffInfoHoldsAddedFilesThenPatchesAndTheTargetVersionsUnpackPassword()
        {
            var diff = Get<GetAppRemoteDiffInfoDelegate>()(NewRemote(),
                new AppVersionPatchLinkId(new AppVersionId(1), new AppVersionId(2)), null, Password, None);

            // Files only in the target version come first, followed by one patch entry for each
            // file present in both versions.
            Assert.Equal(new[] {"new.txt", "newdir/d.txt", "a.txt", "b.txt", "dir/c.bin"}, diff.FilesInfo.Select(x => x.Path.Value));
            Assert.All(diff.FilesInfo.Take(2), x => Assert.Equal(2, (int) x.DataFileInfo.Value.VersionId));
            var patches = diff.FilesInfo.Skip(2).Select(x => x.PatchFileInfo.Value).ToList();
            Assert.All(patches, x => Assert.Equal((1, 2), ((int) x.SourceVersionId, (int) x.TargetVersionId)));
            // Only a.txt changes ("one" to "two two"); b.txt and dir/c.bin are identical in both
            // versions, so their patches are empty.
            Assert.Equal(new[] {false, true, true}, patches.Select(x => x.IsPatchEmpty));
            Assert.Equal(UnpackPassword(2), diff.UnpackInfo.Pack1Info.Value.Password.Value);
        }

        [Fact]
        public void PackageSourceIsSplitIntoPartsAndFilteredToTheChunksOfTheWantedFiles()
        {
            var remote = NewRemote();
            var content = Get<GetAppRemoteContentInfoDelegate>()(remote, new AppVersionId(2), null, Password, None);
            long size = content.Size;
            var parts = content.SourcesInfo.Single().PartsInfo;
            Assert.Equal(UnpackPassword(2), content.UnpackInfo.Pack1Info.Value.Password.Value);
            // The part count is the ceiling of size / PartSize, e.g. a 250-byte package gives (250
            // + 99) / 100 = 3 parts.
            Assert.Equal((size + ApiServerFixture.PartSize - 1) / ApiServerFixture.PartSize, parts.Length);
            // Parts after the first carry a ".N" suffix; the index from Skip(1) starts at 0, hence
            // i + 1.
            Assert.All(parts.Skip(1), (x, i) => Assert.EndsWith("/content." + (i + 1), x.Address.ToString()));
            Assert.Equal(size, parts.Sum(x => (long) x.Size));

            // The whole package, read part by part, is where the filtered parts must point into.
            byte[] package = parts.SelectMany(x => Download(x)).ToArray();
            Assert.Equal(size, package.Length);

            AppRemotePack1FileUnpackInfo file = content.UnpackInfo.Pack1Info.Value.FilesInfo.Single(x => x.Path.Value == "dir/c.bin");
            // first rounds the file offset down to a chunk start. last ends the chunk holding the
            // file's last byte, capped at the package end. E.g. offset 70 and size 300: first =
            // 64; (70 + 299) / 64 = 5, so 5 * 64 + 64 = 384; last = 383 if the package is at least
            // 384 bytes.
            long first = (long) file.Offset / ApiServerFixture.ChunkSize * ApiServerFixture.ChunkSize;
            long last = Math.Min(((long) file.Offset + file.Size - 1) / ApiServerFixture.ChunkSize * ApiServerFixture.ChunkSize + ApiServerFixture.ChunkSize, size) - 1;

            var filtered = Get<GetFilteredNewAppRemoteContentInfoDelegate>()(remote, new AppVersionId(2), null, Password,
                new[] {new AppPath("dir/c.bin")}.AsImmutable(), None, null, null, null, null);

            Assert.Equal(new[] {"dir/c.bin"}, filtered.FilesInfo.Select(x => x.Path.Value));
            var filteredParts = filtered.SourcesInfo.Single().PartsInfo;
            // The filtered byte range crosses a part boundary, so it must be served from more than
            // one part.
            Assert.True(filteredParts.Length > 1);
            Assert.Equal(package.Skip((int) first).Take((int) (last - first + 1)), filteredParts.SelectMany(x => Download(x)));
            Assert.Equal(last - first + 1, (long) filtered.Size);
            // The filtered chunk hashes must be the slice of the full list that starts at chunk
            // index first / ChunkSize.
            Assert.Equal(content.ChunksInfo.Value.Hashes.Skip((int) (first / ApiServerFixture.ChunkSize)).Take(filtered.ChunksInfo.Value.Hashes.Length),
                filtered.ChunksInfo.Value.Hashes);
        }

        [Fact]
        public void OverlappingChunksRangesAreMergedAndUnsortedOnesRefused()
        {
            var merge = Get<GetMergedFilteredAppRemotePackageChunksRangeDelegate>();

            // Ranges are inclusive and sorted by start. Overlapping ones join, e.g. (0,2), (1,4),
            // (3,6) and (4,5) become (0,6). The adjacent (7,8) stays separate from (0,6), and so
            // does (10,10).
            var merged = merge(new[] {Range(0, 2), Range(1, 4), Range(3, 6), Range(4, 5), Range(7, 8), Range(10, 10)}.AsImmutable());

            Assert.Equal(new[] {(0L, 6L), (7L, 8L), (10L, 10L)}, merged.Select(x => (x.StartChunkIndex, x.EndChunkIndex)));
            // A start lower than the previous one is refused with FunctionFatalError instead of
            // being sorted.
            Assert.Throws<FunctionFatalError>(() => merge(new[] {Range(3, 4), Range(1, 2)}.AsImmutable()));
        }

        [Fact]
        public void MissingVersionsAndAppsAreNotFoundAndAWrongPasswordIsInvalid()
        {
            var remote = NewRemote();
            var getContent = Get<GetAppRemoteContentInfoDelegate>();

            // Version 3 does not exist, so both the content and the meta-info calls report the
            // version as missing, while an unknown secret reports the whole app as missing.
            Assert.Throws<AppRemoteVersionNotFound>(() => getContent(remote, new AppVersionId(3), null, Password, None));
            Assert.Throws<AppRemoteVersionNotFound>(() => Get<GetAppRemoteVersionMetaInfoDelegate>()(remote, new AppVersionId(3), None, null));
            Assert.Throws<AppRemoteNotFound>(() => Get<GetAppRemoteInfoDelegate>()(NewRemote("no-such-app"), None));

            Assert.Throws<InvalidAppPassword>(() => getContent(remote, new AppVersionId(1), null, new AppPassword("wrong"), None));
            // Passing no password to the diff call fails the same way as a wrong one.
            Assert.Throws<InvalidAppPassword>(() => Get<GetAppRemoteDiffInfoDelegate>()(remote,
                new AppVersionPatchLinkId(new AppVersionId(1), new AppVersionId(2)), null, null, None));
        }

        private byte[] Download(AppRemotePackageSourcePartInfo part)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Get, (Uri) part.Address))
            {
                // The HTTP Range header is inclusive, so a part of Size bytes ends at Offset +
                // Size - 1.
                request.Headers.Range = new RangeHeaderValue(part.Offset, part.Offset + part.Size - 1);
                // Sends synchronously and blocks on the body, so the test methods can stay
                // synchronous.
                return client.Send(request).Content.ReadAsByteArrayAsync().Result;
            }
        }
    }
}
