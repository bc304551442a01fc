/*
 * Covers the life of one tracked app file. The constructor creates an app root, writes OldData
 * through the app file stream and records the entry as version 1. It also writes the old and new
 * contents as loose files so that the inherited Delta helper can build a delta between them. One
 * test patches, hashes and deletes the file; the other feeds a broken delta and checks the file
 * and its recorded version are unchanged.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using TalteNo.Core.IO;
using TalteNo.Librsync;
using Xunit;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Apps.Tests
{
    public class AppFileTests : Parts
    {
        /// <summary>
        /// NewData keeps the first 300 of OldData's 400 lines and replaces the rest with a single
        /// new line, so the two share a long prefix.
        /// </summary>
        private static readonly byte[] OldData = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("old line of the app file\n", 400)));

        private static readonly byte[] NewData = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("old line of the app file\n", 300)) + "new end\n");

        private readonly App _app;

        private readonly AppPath _path = new AppPath("data/file.bin");

        public AppFileTests()
        {
            _app = new App(new Path(At("app")));
            Get<CreateAppRootDirDelegate>()(_app, false, false, null, null, null, null);

            using (IFileWriteStreamDisposable stream = Get<CreateAppFileDelegate>()(_app, _path, null, null, null))
            {
                // The stream is flushed and closed when the using block ends, before the entry is
                // recorded.
                stream.Write(new Core.IO.Buffer<byte>(OldData, new BufferOffset(0), new BufferLength(OldData.Length)));
            }

            Get<SetAppMetaDataEntryDelegate>()(_app, _path, new AppVersionId(1));
            File.WriteAllBytes(At("old"), OldData);
            File.WriteAllBytes(At("new"), NewData);
        }

        [Fact]
        public void AppFileIsCreatedPatchedHashedAndDeleted()
        {
            Assert.Equal(OldData, File.ReadAllBytes(At("app/data/file.bin")));

            Get<PatchAppFileDelegate>()(_app, _path, new Path(Delta(At("old"), At("new"))),
                new AppVersionPatchId(new AppVersionId(1), new AppVersionId(2)), null, null, null, null);

            Assert.Equal(NewData, File.ReadAllBytes(At("app/data/file.bin")));
            // A successful patch moves the recorded version to the patch's target version.
            Assert.Equal(2, (int) Get<GetAppMetaDataEntryDelegate>()(_app, _path).Value.VersionId);
            // The expected hash is xxHash32 with seed 42, laid out in BitConverter's byte order.
            Assert.Equal(BitConverter.GetBytes(XxHash32.HashToUInt32(NewData, 42)),
                Get<GetAppFilexxHashDelegate>()(_app, _path, null, null).Value.ToArray());

            Get<DeleteAppFileDelegate>()(_app, _path, null, null);

            // Deleting the only file also removes its parent "data" folder and its metadata
            // record.
            Assert.False(Directory.Exists(At("app/data")));
            Assert.Null(Get<GetAppMetaDataEntryDelegate>()(_app, _path));
        }

        [Fact]
        public void FailedPatchLeavesTheAppFileAndItsVersion()
        {
            File.WriteAllText(At("broken.delta"), "not a delta");
            AppFilePatchingFailure failure = null;

            Get<PatchAppFileDelegate>()(_app, _path, new Path(At("broken.delta")),
                new AppVersionPatchId(new AppVersionId(1), new AppVersionId(2)), null, null, null, e => failure = e);

            // The app-level failure wraps the lower-level FilePatchingFailure as its inner
            // exception.
            Assert.IsType<FilePatchingFailure>(failure.InnerException);
            Assert.Equal(OldData, File.ReadAllBytes(At("app/data/file.bin")));
            // A failed patch leaves both the content and the recorded version at 1.
            Assert.Equal(1, (int) Get<GetAppMetaDataEntryDelegate>()(_app, _path).Value.VersionId);
        }
    }
}
