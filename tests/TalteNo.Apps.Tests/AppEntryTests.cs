/*
 * Tests how app paths, metadata records and the entries on disk relate, inside the temporary
 * folder reached through the inherited Dir, At and Get. An entry counts only when it is both
 * recorded and present. Deleting a directory record leaves the folder until its last tracked entry
 * goes. Root-dir creation reports each refused case through its own handler.
 */
using System.IO;
using System.Linq;
using ValidationFailed = TalteNo.Core.CSharp.ValidationFailed;
using Xunit;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Apps.Tests
{
    public class AppEntryTests : Parts
    {
        [Theory]
        [InlineData("/etc/passwd")]
        [InlineData("a/../../b")]
        public void AppPathCannotLeaveTheAppDir(string value)
        {
            Assert.Throws<ValidationFailed>(() => new AppPath(value));
        }

        [Fact]
        public void EntryInfoNeedsBothARecordAndTheEntryOnDisk()
        {
            var app = new App(new Path(Dir));
            Directory.CreateDirectory(At("dir"));
            File.WriteAllText(At("dir/file"), "data");
            File.WriteAllText(At("untracked"), "data");
            // "gone" is recorded but never created, while "untracked" exists but is never
            // recorded.
            foreach (var tracked in new[] { "dir", "dir/file", "gone" })
            {
                Get<SetAppMetaDataEntryDelegate>()(app, new AppPath(tracked), new AppVersionId(1));
            }

            var getInfo = Get<GetAppEntryInfoDelegate>();
            Assert.Equal(AppEntryType.Directory, getInfo(app, new AppPath("dir")).Value.Type);
            Assert.Equal(AppEntryType.File, getInfo(app, new AppPath("dir/file")).Value.Type);
            // Both halves are needed: a file without a record and a record without a file each
            // give null.
            Assert.Null(getInfo(app, new AppPath("untracked")));
            Assert.Null(getInfo(app, new AppPath("gone")));
            // File paths list only recorded files that exist, leaving out the directory and the
            // missing entry.
            Assert.Equal(new[] { "dir/file" }, Get<GetAppFilePathsDelegate>()(app).Select(x => x.Value));
        }

        [Fact]
        public void DeletedDirStaysOnDiskUntilItsLastEntryIsDeleted()
        {
            var app = new App(new Path(Dir));
            Directory.CreateDirectory(At("dir"));
            File.WriteAllText(At("dir/file"), "data");
            Get<SetAppMetaDataEntryDelegate>()(app, new AppPath("dir"), new AppVersionId(1));
            Get<SetAppMetaDataEntryDelegate>()(app, new AppPath("dir/file"), new AppVersionId(1));
            var delete = Get<DeleteAppFileOrDirDelegate>();

            // Removing the directory's record does not remove the folder while dir/file is still
            // tracked inside it.
            delete(app, new AppPath("dir"), null);
            Assert.True(File.Exists(At("dir/file")));
            Assert.Null(Get<GetAppEntryInfoDelegate>()(app, new AppPath("dir")));

            delete(app, new AppPath("dir/file"), null);
            // Deleting the last tracked entry also removes the now-empty directory.
            Assert.False(Directory.Exists(At("dir")));
        }

        [Fact]
        public void AppRootDirIsCreatedOnlyWhereAllowed()
        {
            var create = Get<CreateAppRootDirDelegate>();
            object refused = null;
            File.WriteAllText(At("file"), "data");
            // A file sitting at the root path is reported as FileIsConflictingWithAppRootDir
            // through the fifth argument.
            create(new App(new Path(At("file"))), true, true, null, e => refused = e, null, null);
            Assert.IsType<FileIsConflictingWithAppRootDir>(refused);

            var app = new App(new Path(At("app")));
            Directory.CreateDirectory(At("app"));
            File.WriteAllText(At("app/other"), "data");
            // A folder holding an unrecorded file is reported as AppRootDirIsNotEmpty through the
            // last handler.
            create(app, true, false, null, null, null, e => refused = e);
            Assert.IsType<AppRootDirIsNotEmpty>(refused);

            // With the two flags changed, creation proceeds on the same non-empty folder.
            create(app, false, true, null, null, null, null);
            Assert.True(Get<DoesAppRootDirExistDelegate>()(app));

            // A second creation over the root just made is reported as
            // OtherAppRootDirIsConflictingWithAppRootDir.
            create(app, false, true, null, null, e => refused = e, null);
            Assert.IsType<OtherAppRootDirIsConflictingWithAppRootDir>(refused);
        }
    }
}
