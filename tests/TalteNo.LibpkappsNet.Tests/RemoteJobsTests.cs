using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static LibpkappsNetTests.Launcher;
using Status = LibpkappsNet.TalteNoAppInstallTaskStatus;

namespace LibpkappsNetTests
{
    /// <summary>
    /// The jobs that work against the API server (stubs/ApiServer here), through LibpkappsNet's
    /// entry points as the launcher calls them.
    /// </summary>
    [Collection("LibpkappsNet")]
    public class RemoteJobsTests
    {
        public RemoteJobsTests()
        {
            Assert.True(Port > 0);
        }

        private static void AssertFilesOf(string dir, string secret, int version, params string[] paths)
        {
            string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(x => Path.GetRelativePath(dir, x)).Where(x => x != "app_data.json" && x != "bin/ran.txt").OrderBy(x => x).ToArray();
            Assert.Equal(paths.OrderBy(x => x), files);
            foreach (string path in paths)
            {
                Assert.Equal(File.ReadAllBytes(Published(secret, version, path)), File.ReadAllBytes(Path.Combine(dir, path)));
            }
        }

        private static int InstalledVersion(string dir)
        {
            var result = new LibpkappsNet.GetTalteNoAppInstalledVersionIdResult();
            Assert.Null(LibpkappsNet.getTalteNoAppInstalledVersionId(dir, null, ref result));
            return result.hasValueField ? result.value : 0;
        }

        private static long PublishedSize(string secret, int version, string summary)
        {
            using var client = new HttpClient();
            return JObject.Parse(client.GetStringAsync($"http://127.0.0.1:{Port}/apps/{secret}/versions/{version}/{summary}").Result)["size"].Value<long>();
        }

        [Fact]
        public void InstallTaskAndItsRefusalOverAnInstalledApp()
        {
            string secret = Publish("zip");
            string dir = CreateDir();
            bool hasSpace = false;
            Assert.Null(LibpkappsNet.getDoesTalteNoAppDirHasFreeSpaceForInstallTask(dir, null, secret, 1, null, null, null, ref hasSpace));
            Assert.True(hasSpace);

            var state = Install(dir, secret, 1);
            Assert.False(state.hasErrorField);
            Assert.True(state.hasProgressField);
            Assert.Equal(PublishedSize(secret, 1, "content_summary"), state.progress.packagesTotalBytesCount);
            Assert.Equal(state.progress.packagesTotalBytesCount, state.progress.packagesProcessedBytesCount);
            AssertFilesOf(dir, secret, 1, "bin/app", "data/big.bin", "data/same.txt", "data/small.txt", "old.txt");
            Assert.Equal(1, InstalledVersion(dir));
            var lastInstalled = new LibpkappsNet.GetTalteNoAppLastInstalledVersionIdResult();
            Assert.Null(LibpkappsNet.getTalteNoAppLastInstalledVersionId(dir, null, ref lastInstalled));
            Assert.Equal(1, lastInstalled.value);

            var again = new LibpkappsNet.StartTalteNoAppInstallTaskResult();
            Assert.Equal("talteno_app_is_already_installed", LibpkappsNet.startTalteNoAppInstallTask(dir, null, secret, 1, null, null, null, ref again));

            // A version the server fails on (500) ends the task with an error, not an endless retry.
            string broken = Publish("zip");
            File.WriteAllText(Path.Combine(DataDir, broken, "1", "version.json"), "{");
            var failed = Install(CreateDir(), broken, 1);
            Assert.True(failed.hasErrorField);
            Assert.Equal(LibpkappsNet.TalteNoAppInstallTaskError.Fatal, failed.error);
        }

        [Fact]
        public void CancelledInstallIsTheLastTaskState()
        {
            string secret = Publish("zip");
            string dir = CreateDir();
            var state = Install(dir, secret, 1, cancel: true);
            Assert.True(state.hasErrorField);
            Assert.Equal(LibpkappsNet.TalteNoAppInstallTaskError.Cancelled, state.error);
            Assert.Equal(0, InstalledVersion(dir));
            var last = new LibpkappsNet.GetTalteNoAppLastFilesOperationTaskStateResult();
            Assert.Null(LibpkappsNet.getTalteNoAppLastFilesOperationTaskState(dir, null, ref last));
            Assert.True(last.value.hasTalteNoAppLastInstallTaskStateField);
            Assert.Equal(LibpkappsNet.TalteNoAppInstallTaskError.Cancelled, last.value.talteNoAppLastInstallTaskState.error);
        }

        /// <summary>
        /// big.bin comes as an rdiff delta from the diff package; small.txt, whose delta would be
        /// larger than the file, comes whole from the content package.
        /// </summary>
        [Fact]
        public void UpdateTaskByPatchesAndFullFiles()
        {
            string secret = Publish("pack1");
            string dir = CreateDir();
            Install(dir, secret, 1);
            long estimate = 0;
            Assert.Null(LibpkappsNet.getTalteNoAppUpdateTaskPackagesEstimatedTotalBytesCount(dir, null, secret, 2, null, null, null, ref estimate));
            Assert.True(estimate > PublishedSize(secret, 2, "diff_summary"));
            bool hasSpace = false;
            Assert.Null(LibpkappsNet.getDoesTalteNoAppDirHasFreeSpaceForUpdateTask(dir, null, secret, 2, null, null, null, ref hasSpace));
            Assert.True(hasSpace);

            Assert.Equal(LibpkappsNet.TalteNoAppUpdateTaskError.Cancelled, Update(dir, secret, 2, cancel: true).error);
            Assert.Equal(1, InstalledVersion(dir));

            var state = Update(dir, secret, 2);
            Assert.False(state.hasErrorField);
            Assert.Equal(estimate, state.progress.packagesTotalBytesCount);
            AssertFilesOf(dir, secret, 2, "bin/app", "data/big.bin", "data/same.txt", "data/small.txt", "new.txt");
            Assert.Equal(2, InstalledVersion(dir));
            var last = new LibpkappsNet.GetTalteNoAppLastFilesOperationTaskStateResult();
            Assert.Null(LibpkappsNet.getTalteNoAppLastFilesOperationTaskState(dir, null, ref last));
            Assert.True(last.value.hasTalteNoAppLastUpdateTaskStateField);
            Assert.False(last.value.talteNoAppLastUpdateTaskState.hasErrorField);
        }

        [Fact]
        public void UpdateTaskByFullFilesWhenThereIsNoDiff()
        {
            // Versions 1 and 3: no diff leads from 1 to 3, so the files come from 3's content.
            string secret = Publish("zip", first: 1, second: 3);
            string dir = CreateDir();
            Install(dir, secret, 1);
            var state = Update(dir, secret, 3);
            Assert.False(state.hasErrorField);
            Assert.Equal(PublishedSize(secret, 3, "content_summary"), state.progress.packagesTotalBytesCount);
            AssertFilesOf(dir, secret, 3, "bin/app", "data/big.bin", "data/same.txt", "data/small.txt", "new.txt");
            Assert.Equal(3, InstalledVersion(dir));
        }

        [Fact]
        public void RepairTaskBringsBackDamagedAndMissingFiles()
        {
            string secret = Publish("zip");
            string dir = CreateDir();
            Install(dir, secret, 1);
            File.WriteAllText(Path.Combine(dir, "data", "same.txt"), "damaged");
            File.Delete(Path.Combine(dir, "old.txt"));
            bool needsRepair = false;
            Assert.Null(LibpkappsNet.getDoesTalteNoAppNeedRepair(dir, null, ref needsRepair));
            Assert.True(needsRepair);
            bool hasSpace = false;
            Assert.Null(LibpkappsNet.getDoesTalteNoAppDirHasFreeSpaceForRepairTask(dir, null, secret, 1, null, null, null, ref hasSpace));
            Assert.True(hasSpace);

            LibpkappsNet.TalteNoAppRepairTaskState Repair(bool cancel)
            {
                var started = new LibpkappsNet.StartTalteNoAppRepairTaskResult();
                Assert.Null(LibpkappsNet.startTalteNoAppRepairTask(dir, null, secret, 1, null, null, null, ref started));
                if (cancel)
                {
                    Assert.Null(LibpkappsNet.cancelTalteNoAppRepairTask(started.talteNoAppRepairTaskId));
                }

                var state = new LibpkappsNet.TalteNoAppRepairTaskState();
                return Poll(() =>
                {
                    Assert.Null(LibpkappsNet.getTalteNoAppRepairTaskState(started.talteNoAppRepairTaskId, ref state));
                    return (state, state.status == LibpkappsNet.TalteNoAppRepairTaskStatus.Finished);
                });
            }

            Assert.Equal(LibpkappsNet.TalteNoAppRepairTaskError.Cancelled, Repair(cancel: true).error);
            Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
            Assert.False(Repair(cancel: false).hasErrorField);
            AssertFilesOf(dir, secret, 1, "bin/app", "data/big.bin", "data/same.txt", "data/small.txt", "old.txt");
            Assert.Null(LibpkappsNet.getDoesTalteNoAppNeedRepair(dir, null, ref needsRepair));
            Assert.False(needsRepair);
        }

        [Fact]
        public void PasswordAppIsRefusedTheWrongPassword()
        {
            string secret = Publish("pack1", password: "right");
            string dir = CreateDir();
            var state = Install(dir, secret, 1, password: "wrong");
            Assert.Equal(LibpkappsNet.TalteNoAppInstallTaskError.InvalidTalteNoAppPassword, state.error);
            Assert.Equal(0, InstalledVersion(dir));

            state = Install(dir, secret, 1, password: "right");
            Assert.False(state.hasErrorField);
            AssertFilesOf(dir, secret, 1, "bin/app", "data/big.bin", "data/same.txt", "data/small.txt", "old.txt");
        }

        [Fact]
        public void LicenceKeyAppIsRefusedWithoutAValidKey()
        {
            string secret = Publish("zip", useKeys: true);
            string dir = CreateDir();
            Assert.Equal(LibpkappsNet.TalteNoAppInstallTaskError.RequiredTalteNoAppLicenseKey, Install(dir, secret, 1).error);
            Assert.Equal(LibpkappsNet.TalteNoAppInstallTaskError.InvalidTalteNoAppLicenseKey, Install(dir, secret, 1, key: "AAAA-BBBB").error);
            long estimate = 0;
            Assert.Equal("talteno_app_license_key_is_required",
                LibpkappsNet.getTalteNoAppUpdateTaskPackagesEstimatedTotalBytesCount(dir, null, secret, 1, null, null, null, ref estimate));
            Assert.Equal(0, InstalledVersion(dir));
            Assert.Equal(new[] { "app_data.json" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
        }

        [Fact]
        public void UnpublishedVersionWaitsUntilCancelled()
        {
            string secret = Publish("zip");
            string dir = CreateDir();
            var started = new LibpkappsNet.StartTalteNoAppInstallTaskResult();
            Assert.Null(LibpkappsNet.startTalteNoAppInstallTask(dir, null, secret, 9, null, null, null, ref started));
            var state = new LibpkappsNet.TalteNoAppInstallTaskState();
            Poll(() =>
            {
                Assert.Null(LibpkappsNet.getTalteNoAppInstallTaskState(started.talteNoAppInstallTaskId, ref state));
                return (state, state.status == Status.WaitingForTargetVersionToBePublished);
            });
            Assert.Null(LibpkappsNet.cancelTalteNoAppInstallTask(started.talteNoAppInstallTaskId));
            Poll(() =>
            {
                Assert.Null(LibpkappsNet.getTalteNoAppInstallTaskState(started.talteNoAppInstallTaskId, ref state));
                return (state, state.status == Status.Finished);
            });
            Assert.Equal(LibpkappsNet.TalteNoAppInstallTaskError.Cancelled, state.error);
        }

        [Fact]
        public void StartTalteNoAppRunsTheMainExecutable()
        {
            string secret = Publish("zip");
            string dir = CreateDir();
            Install(dir, secret, 1);
            var result = new LibpkappsNet.StartTalteNoAppResult();
            AssertNoError(LibpkappsNet.startTalteNoApp(dir, null, "a b",
                "FOO=TALTENO_APP_PROCESS_ENV_VAR_INFO_FIELD_SEPARATOR=bar", ref result), "startTalteNoApp");
            Assert.True(result.talteNoAppProcessId > 0);
            string ran = Path.Combine(dir, "bin", "ran.txt");
            Poll(() => (0, File.Exists(ran) && File.ReadAllText(ran).EndsWith("\n")));
            Assert.Equal("v1 a b bar\n", File.ReadAllText(ran));

            File.Delete(ran);
            AssertNoError(LibpkappsNet.startTalteNoApp(dir, null, "c",
                "FOO=TALTENO_APP_PROCESS_ENV_VAR_INFO_FIELD_SEPARATOR=", ref result), "startTalteNoApp with an empty value");
            Poll(() => (0, File.Exists(ran) && File.ReadAllText(ran).EndsWith("\n")));
            Assert.Equal("v1 c\n", File.ReadAllText(ran));
        }

        [Fact]
        public void MoveAndUninstallTasks()
        {
            string secret = Publish("zip");
            string dir = CreateDir();
            Install(dir, secret, 1);
            string newDir = Path.Combine(Root, "moved", Path.GetFileName(dir));
            var move = new LibpkappsNet.StartTalteNoAppMoveTaskResult();
            Directory.CreateDirectory(newDir);
            File.WriteAllText(Path.Combine(newDir, "file"), "x");
            Assert.Equal("talteno_app_new_dir_is_not_empty", LibpkappsNet.startTalteNoAppMoveTask(dir, null, newDir, null, ref move));
            File.Delete(Path.Combine(newDir, "file"));
            Assert.Null(LibpkappsNet.startTalteNoAppMoveTask(dir, null, newDir, null, ref move));
            var moveState = new LibpkappsNet.TalteNoAppMoveTaskState();
            Poll(() =>
            {
                Assert.Null(LibpkappsNet.getTalteNoAppMoveTaskState(move.talteNoAppMoveTaskId, ref moveState));
                return (moveState, moveState.hasFinished);
            });
            Assert.False(moveState.hasErrorField);
            Assert.False(Directory.Exists(dir));
            AssertFilesOf(newDir, secret, 1, "bin/app", "data/big.bin", "data/same.txt", "data/small.txt", "old.txt");
            Assert.Equal(1, InstalledVersion(newDir));

            var uninstall = new LibpkappsNet.StartTalteNoAppUninstallTaskResult();
            Assert.Null(LibpkappsNet.startTalteNoAppUninstallTask(newDir, null, ref uninstall));
            var uninstallState = new LibpkappsNet.TalteNoAppUninstallTaskState();
            Poll(() =>
            {
                Assert.Null(LibpkappsNet.getTalteNoAppUninstallTaskState(uninstall.talteNoAppUninstallTaskId, ref uninstallState));
                return (uninstallState, uninstallState.hasFinished);
            });
            Assert.False(uninstallState.hasErrorField);
            Assert.False(File.Exists(Path.Combine(newDir, "bin", "app")));
        }
    }
}
