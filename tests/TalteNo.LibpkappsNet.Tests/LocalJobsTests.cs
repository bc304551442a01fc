/*
 * Calls LibpkappsNet entry points that act on local app dirs directly. Each call is asserted to
 * return null for success or an exact error code string, and out-parameters passed by ref are
 * checked. The constructor reads Launcher.Port so the shared server and library setup exists
 * before any test body. The collection attribute puts these tests with the others in that xUnit
 * collection, which run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;
using static LibpkappsNetTests.Launcher;

namespace LibpkappsNetTests
{
    /// <summary>
    /// The jobs that need no server, through LibpkappsNet's entry points as the launcher calls them.
    /// </summary>
    [Collection("LibpkappsNet")]
    public class LocalJobsTests
    {
        public LocalJobsTests()
        {
            // Reading Port forces Launcher's static setup, library initialization included.
            Assert.True(Port > 0);
        }

        [Fact]
        public void CallBeforeInitFailsCleanly()
        {
            // A fresh copy of the assembly has its own static state, not yet initialized.
            var context = new AssemblyLoadContext("uninitialized", true);
            Type type = context.LoadFromAssemblyPath(typeof(LibpkappsNet).Assembly.Location).GetType("LibpkappsNet");
            // Reflection wraps the thrown exception in TargetInvocationException. The inner
            // InvalidOperationException is the library refusing to run uninitialized.
            var e = Assert.Throws<TargetInvocationException>(() => type.GetMethod("getDoesTalteNoAppDirExist")
                .Invoke(null, new object[] { Path.Combine(Root, "none"), null, false }));
            Assert.IsType<InvalidOperationException>(e.InnerException);
            // The context was created collectible, so it can be unloaded here.
            context.Unload();
        }

        [Fact]
        public void CreateAppDirAndItsRefusals()
        {
            string dir = CreateDir();
            bool exists = false;
            // A dir made by CreateDir counts as an existing app dir.
            Assert.Null(LibpkappsNet.getDoesTalteNoAppDirExist(dir, null, ref exists));
            Assert.True(exists);
            // Creating again on the same dir is refused unless the third argument is true.
            Assert.Equal("other_talteno_app_dir_is_conflicting_with_talteno_app_dir", LibpkappsNet.createTalteNoAppDir(dir, null, false, false));
            Assert.Null(LibpkappsNet.createTalteNoAppDir(dir, null, true, false));

            string notEmpty = Path.Combine(Root, "not-empty");
            Directory.CreateDirectory(notEmpty);
            File.WriteAllText(Path.Combine(notEmpty, "file"), "x");
            // A non-empty folder is refused and does not count as an app dir, until the call is
            // made with the fourth argument true.
            Assert.Equal("talteno_app_dir_is_not_empty", LibpkappsNet.createTalteNoAppDir(notEmpty, null, false, false));
            Assert.Null(LibpkappsNet.getDoesTalteNoAppDirExist(notEmpty, null, ref exists));
            Assert.False(exists);
            Assert.Null(LibpkappsNet.createTalteNoAppDir(notEmpty, null, false, true));

            // A path that names an existing file gets its own error code.
            Assert.Equal("file_is_conflicting_with_talteno_app_dir", LibpkappsNet.createTalteNoAppDir(Path.Combine(notEmpty, "file"), null, false, false));
        }

        [Fact]
        public void SetRootDirPermissionsGivesTheOwnerAccess()
        {
            string dir = CreateDir();
            string file = Path.Combine(dir, "locked");
            File.WriteAllText(file, "x");
            // Every permission bit is cleared, so the call must give owner read and write back.
            File.SetUnixFileMode(file, UnixFileMode.None);
            Assert.Null(LibpkappsNet.setTalteNoAppRootDirPermissions(dir));
            Assert.True(File.GetUnixFileMode(file).HasFlag(UnixFileMode.UserRead | UnixFileMode.UserWrite));
        }

        [Fact]
        public void StateOfAnAppDirThatHasNothingInstalled()
        {
            string dir = CreateDir();
            // Result structs start with hasValueField true, so each assertion proves the call
            // cleared it. needsRepair starts true for the same reason.
            var installed = new LibpkappsNet.GetTalteNoAppInstalledVersionIdResult { hasValueField = true };
            Assert.Null(LibpkappsNet.getTalteNoAppInstalledVersionId(dir, null, ref installed));
            Assert.False(installed.hasValueField);
            var lastInstalled = new LibpkappsNet.GetTalteNoAppLastInstalledVersionIdResult { hasValueField = true };
            Assert.Null(LibpkappsNet.getTalteNoAppLastInstalledVersionId(dir, null, ref lastInstalled));
            Assert.False(lastInstalled.hasValueField);
            var lastTask = new LibpkappsNet.GetTalteNoAppLastFilesOperationTaskStateResult { hasValueField = true };
            Assert.Null(LibpkappsNet.getTalteNoAppLastFilesOperationTaskState(dir, null, ref lastTask));
            Assert.False(lastTask.hasValueField);
            bool needsRepair = true;
            Assert.Null(LibpkappsNet.getDoesTalteNoAppNeedRepair(dir, null, ref needsRepair));
            Assert.False(needsRepair);
            var process = new LibpkappsNet.StartTalteNoAppResult();
            Assert.Equal("talteno_app_is_not_installed", LibpkappsNet.startTalteNoApp(dir, null, null, "", ref process));

            string missing = Path.Combine(Root, "missing");
            // A path that does not exist gives the same error code from each of these queries and
            // from starting an uninstall.
            Assert.Equal("talteno_app_dir_does_not_exist", LibpkappsNet.getTalteNoAppInstalledVersionId(missing, null, ref installed));
            Assert.Equal("talteno_app_dir_does_not_exist", LibpkappsNet.getTalteNoAppLastInstalledVersionId(missing, null, ref lastInstalled));
            Assert.Equal("talteno_app_dir_does_not_exist", LibpkappsNet.getDoesTalteNoAppNeedRepair(missing, null, ref needsRepair));
            var uninstall = new LibpkappsNet.StartTalteNoAppUninstallTaskResult();
            Assert.Equal("talteno_app_dir_does_not_exist", LibpkappsNet.startTalteNoAppUninstallTask(missing, null, ref uninstall));
        }

        /// <summary>
        /// This entry point disposes its context twice (in the catch and at the end of its using):
        /// the fatal error still makes one log.
        /// </summary>
        [Fact]
        public void FatalErrorIsWrittenToOneLog()
        {
            // Takes a snapshot of the existing logs, so exactly one new file can be asserted after
            // the call.
            string[] before = Directory.Exists(LogsDir) ? Directory.GetFiles(LogsDir) : new string[0];
            bool hasSpace = false;
            // The doubled slash fails path validation, which comes back as fatal_error.
            Assert.Equal("fatal_error", LibpkappsNet.getDoesTalteNoAppDirHasFreeSpaceForRepairTask(Path.Combine(Root, "a//b"), null, "secret", 1, null, null, null, ref hasSpace));
            string log = Assert.Single(Directory.GetFiles(LogsDir).Except(before));
            // Logs are gzip-compressed, so the new one is decompressed before searching for the
            // validation message.
            using var reader = new StreamReader(new GZipStream(File.OpenRead(log), CompressionMode.Decompress));
            Assert.Contains("ValidationFailed: Value cannot contain multiple forward slashes", reader.ReadToEnd());
        }
    }
}
