/*
 * Tests the app updating code end to end through helpers from TestEnvironment. Each test publishes
 * remote versions with WriteApp, builds an Autofac container, and resolves one delegate: strategy,
 * update, chunked package stream, free space, licence or restore. It then checks files on disk,
 * metadata or log messages. Tests that patch call Update for an earlier version first, because the
 * chosen strategy depends on what is already installed. Log messages go into a ConcurrentQueue
 * handed to CreateContainer, so a test can inspect warnings after the run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;
using Xunit;
using Assert = Xunit.Assert;
using Path = System.IO.Path;
using static TalteNo.Apps.Updating.Tests.TestEnvironment;

namespace TalteNo.Apps.Updating.Tests
{
    public class UpdatingTests
    {
        [Fact]
        public void UpdateStrategyIsFullContentForAFreshDirPatchesForAConsecutiveDiffAndFullFilesOtherwise()
        {
            // Version sets are numbered from 1 in order. b.txt is identical in all of them, yet
            // every strategy below still lists both files.
            string secret = WriteApp("zip", 0, false,
                Files("a.txt", "version one", "b.txt", "same"),
                Files("a.txt", "version two", "b.txt", "same"),
                null,
                Files("a.txt", "version four", "b.txt", "same"));
            using IContainer container = CreateContainer();
            App app = CreateAppDir(container);
            var getUpdateStrategy = container.Resolve<GetUpdateStrategyDelegate>();

            // Nothing is installed yet, so both files get a DataStrategy, which fetches their full
            // content.
            UpdateStrategy fresh = getUpdateStrategy(Context(app, secret, 1), AppValidationMode.MetaData, CancellationToken.None);
            Assert.Equal(2, fresh.FileStrategies.Length);
            Assert.All(fresh.FileStrategies, x => Assert.NotNull(x.DataStrategy));

            // Installs version 1, which makes version 2 a consecutive target reachable by patches.
            Update(container, app, secret, 1);

            UpdateStrategy consecutive = getUpdateStrategy(Context(app, secret, 2), AppValidationMode.MetaData, CancellationToken.None);
            Assert.Equal(2, consecutive.FileStrategies.Length);
            // Every file's patches start from the installed version 1, including the unchanged
            // b.txt.
            Assert.All(consecutive.FileStrategies, x => Assert.Equal(1, x.PatchesStrategy.Value.SourceVersionId.Value));

            // Version 4 has no diff from version 1 (there is no version 3).
            UpdateStrategy noDiff = getUpdateStrategy(Context(app, secret, 4), AppValidationMode.MetaData, CancellationToken.None);
            // Without a diff the strategy goes back to whole files, so both carry a DataStrategy
            // again.
            Assert.Equal(2, noDiff.FileStrategies.Length);
            Assert.All(noDiff.FileStrategies, x => Assert.NotNull(x.DataStrategy));
        }

        /// <summary>
        /// Runs once per compression format. The 5000-character file sits in a subdirectory, so
        /// installing must create dir as well.
        /// </summary>
        [Theory]
        [InlineData("zip")]
        [InlineData("pack1")]
        public void PackageIsInstalledWithTheRightFilesAndHashes(string compression)
        {
            string secret = WriteApp(compression, 0, false, Files("a.txt", "alpha", "dir/b.bin", new string('b', 5000)));
            using IContainer container = CreateContainer();
            App app = CreateAppDir(container);

            Update(container, app, secret, 1);

            Assert.Equal("alpha", ReadAppFile(app, "a.txt"));
            Assert.Equal(new string('b', 5000), ReadAppFile(app, "dir/b.bin"));
            // After the update the app dir reports version 1 as installed.
            Assert.Equal(1, container.Resolve<GetAppInstalledVersionIdDelegate>()(app, null, null).Value.Value);
            // In Hashes mode every file is compared with the remote size and hash.
            Assert.Empty(container.Resolve<GetUpdateStrategyDelegate>()(Context(app, secret, 1), AppValidationMode.Hashes,
                CancellationToken.None).FileStrategies);
        }

        [Theory]
        [InlineData("zip")]
        [InlineData("pack1")]
        public void UpdateByPatchesPatchesChangedFilesAndDeletesRedundantEntries(string compression)
        {
            // Version 2 rewrites a.txt, adds new.txt, and drops old.txt and everything in olddir,
            // so one update covers patch, add and delete.
            string secret = WriteApp(compression, 0, false,
                Files("a.txt", "the first text of a, long enough to patch", "old.txt", "old", "olddir/c.txt", "c"),
                Files("a.txt", "the second text of a, long enough to patch", "new.txt", "new"));
            // Collects the container's log messages so the fallback warning check below can scan
            // them.
            var log = new ConcurrentQueue<LogMessage>();
            using IContainer container = CreateContainer(log);
            App app = CreateAppDir(container);
            // Version 1 must be installed first, so that the second update runs as a patch from
            // it.
            Update(container, app, secret, 1);

            Update(container, app, secret, 2);

            Assert.Equal("the second text of a, long enough to patch", ReadAppFile(app, "a.txt"));
            Assert.Equal("new", ReadAppFile(app, "new.txt"));
            Assert.Null(ReadAppFile(app, "old.txt"));
            // The directory left empty by removing olddir/c.txt is removed as well.
            Assert.False(Directory.Exists(Path.Combine(app.Path.Value, "olddir")));
            Assert.Equal(2, container.Resolve<GetAppInstalledVersionIdDelegate>()(app, null, null).Value.Value);
            // No pass failed and fell back to a higher validation mode.
            Assert.DoesNotContain(log, x => x.Type == LogMessageType.Warning && x.Message.StartsWith("Update has failed."));
        }

        [Fact]
        public void ChunksAreHandedOutOnlyWhenTheirHashMatches()
        {
            // The fixed seed makes the 3000 characters, drawn from codes 33 to 126, identical on
            // every run.
            var random = new Random(1);
            string content = new string(Enumerable.Range(0, 3000).Select(_ => (char) random.Next(33, 127)).ToArray());
            string secret = WriteApp("zip", 256, false, Files("a.txt", content));
            var log = new ConcurrentQueue<LogMessage>();
            using IContainer container = CreateContainer(log);
            // The remote info carries the chunk hashes and the total size that the chunked stream
            // checks against.
            AppRemotePackageInfo info = container.Resolve<GetAppRemoteContentInfoDelegate>()(RemoteOf(secret), new AppVersionId(1),
                null, null, CancellationToken.None);
            // The package bytes stored under CacheDir are the reference that every read is
            // compared with.
            byte[] package = File.ReadAllBytes(Path.Combine(CacheDir, secret, "1", "content", "package"));
            var getStream = container.Resolve<GetPackageWithChunksStreamDelegate>();

            // With the true hashes, the whole stream read by ReadAll in 1000-byte steps equals the
            // stored package.
            using (IPackageStreamDisposable stream = getStream(info.SourcesInfo, info.ChunksInfo.Value, info.Size))
            {
                Assert.Equal(package, ReadAll(stream, CancellationToken.None));
            }

            // Copies the hashes and replaces the second one with four bytes that no chunk hashes
            // to, which needs the package to have at least two chunks.
            Hash[] hashes = info.ChunksInfo.Value.Hashes.ToArray();
            hashes[1] = new Hash(new byte[] { 1, 2, 3, 4 }.AsImmutable());
            var wrongChunks = new AppRemotePackageChunksInfo(info.ChunksInfo.Value.Size, hashes.AsImmutable());
            // Opens the stream with the altered hashes. The three-second token ends the second
            // read, which would otherwise not return.
            using (IPackageStreamDisposable stream = getStream(info.SourcesInfo, wrongChunks, info.Size))
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            {
                var buffer = new byte[256];
                // The first read still returns 256 bytes equal to the start of the package.
                Assert.Equal(256, (int) stream.Read(new Buffer<byte>(buffer, new BufferOffset(0), new BufferLength(256)),
                    cancellation.Token).Length);
                Assert.Equal(package.Take(256), buffer);
                // The bad chunk is downloaded again and again and never handed out.
                Assert.ThrowsAny<OperationCanceledException>(() => stream.Read(
                    new Buffer<byte>(buffer, new BufferOffset(0), new BufferLength(256)), cancellation.Token));
            }

            // The rejected chunk leaves a log message with this prefix.
            Assert.Contains(log, x => x.Message.StartsWith("Invalid chunk hash."));
        }

        [Fact]
        public void FreeSpaceIsEnoughOnlyWhenItCoversThePackages()
        {
            string secret = WriteApp("zip", 0, false, Files("a.txt", new string('a', 10000)));
            // The overriding delegate reads freeSpace through its closure, so each assignment
            // below changes the free space the check sees.
            long freeSpace = 0;
            using IContainer container = CreateContainer(overrides: builder =>
                builder.Register<GetDirFreeSpaceBytesCountDelegate>(_ => (path, a, b) => new BytesCount(freeSpace)));
            App app = CreateAppDir(container);
            // The version 1 package size is the threshold the check is probed around.
            long packageSize = container.Resolve<GetAppRemoteContentInfoDelegate>()(RemoteOf(secret), new AppVersionId(1),
                null, null, CancellationToken.None).Size.Value;
            var doesDirHaveFreeSpace = container.Resolve<DoesDirHaveFreeSpaceForUpdatingAppDelegate>();

            // For a package of S bytes, S - 1 free bytes is refused and exactly S is accepted, so
            // the boundary is inclusive.
            freeSpace = packageSize - 1;
            Assert.False(doesDirHaveFreeSpace(app, RemoteOf(secret), new AppVersionId(1), null, null, AppValidationMode.MetaData,
                CancellationToken.None));
            freeSpace = packageSize;
            Assert.True(doesDirHaveFreeSpace(app, RemoteOf(secret), new AppVersionId(1), null, null, AppValidationMode.MetaData,
                CancellationToken.None));
        }

        [Fact]
        public void LicenceKeyIsRequiredAndTheStandInRefusesEveryKey()
        {
            // Publishes an app whose update asks for a licence key, as the first call shows.
            string secret = WriteApp("zip", 0, true, Files("a.txt", "alpha"));
            using IContainer container = CreateContainer();
            App app = CreateAppDir(container);
            var updateApp = container.Resolve<UpdateAppDelegate>();
            string failure = null;

            // Without a key, the update reports through onAppLicenseKeyRequired.
            updateApp(app, RemoteOf(secret), new AppVersionId(1), null, null, AppValidationMode.MetaData, _ => { },
                CancellationToken.None, onAppLicenseKeyRequired: e => failure = "required");
            Assert.Equal("required", failure);

            // The key given is turned down through onInvalidAppLicenseKey.
            updateApp(app, RemoteOf(secret), new AppVersionId(1), new AppLicenseKey("SOME-KEY"), null, AppValidationMode.MetaData,
                _ => { }, CancellationToken.None, onInvalidAppLicenseKey: e => failure = "invalid");
            Assert.Equal("invalid", failure);
            // Neither refused call has written a.txt into the app dir.
            Assert.Null(ReadAppFile(app, "a.txt"));
        }

        [Fact]
        public void RestoreRecordsAFileThatIsAlreadyRightAndLeavesAWrongOne()
        {
            string secret = WriteApp("zip", 0, false, Files("a.txt", "alpha", "b.txt", "beta"));
            using IContainer container = CreateContainer();
            App app = CreateAppDir(container);
            // a.txt gets the published content and b.txt a wrong one of the same length, so the
            // size alone cannot tell b.txt apart.
            File.WriteAllText(Path.Combine(app.Path.Value, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(app.Path.Value, "b.txt"), "bet!");
            var restoreAppFile = container.Resolve<RestoreAppFileDelegate>();
            var getMetaDataEntry = container.Resolve<GetAppMetaDataEntryDelegate>();

            // Restoring a file that already matches version 1 records a metadata entry for it,
            // while the mismatched b.txt gets none.
            restoreAppFile(Context(app, secret, 1), new AppPath("a.txt"), CancellationToken.None);
            restoreAppFile(Context(app, secret, 1), new AppPath("b.txt"), CancellationToken.None);

            Assert.Equal(1, getMetaDataEntry(app, new AppPath("a.txt")).Value.VersionId.Value);
            Assert.Null(getMetaDataEntry(app, new AppPath("b.txt")));
        }

        /// <summary>
        /// Drains a package stream into memory with 1000-byte reads until the read result reports
        /// end of stream. Each pass appends just the read.Length bytes actually filled.
        /// </summary>
        private static byte[] ReadAll(IPackageStream stream, CancellationToken cancellationToken)
        {
            var result = new MemoryStream();
            var buffer = new byte[1000];
            StreamReadResult read;
            while ((read = stream.Read(new Buffer<byte>(buffer, new BufferOffset(0), new BufferLength(buffer.Length)),
                       cancellationToken)).IsNotEndOfStream)
            {
                result.Write(buffer, 0, read.Length);
            }

            return result.ToArray();
        }
    }
}
