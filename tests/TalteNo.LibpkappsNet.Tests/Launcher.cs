/*
 * Holds the process-wide setup for the LibpkappsNet tests. The first access to Port runs Start,
 * which registers deletion of the temp root, starts the API server and initializes the library, so
 * every later call shares that one setup. Publish writes app versions into DataDir and CreateDir
 * makes app dirs. Install and Update start a library task, optionally cancel it at once, and hand
 * a state reader to Poll until the task reports Finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using TalteNo.Tests;
using Xunit;

namespace LibpkappsNetTests
{
    /// <summary>
    /// Does the launcher's part for the tests: runs stubs/ApiServer in this process on a free
    /// loopback port over a data folder the tests write, initializes LibpkappsNet once against it
    /// and waits for tasks the way the launcher polls them.
    /// </summary>
    public static class Launcher
    {
        /// <summary>
        /// The process id in the name gives each test process its own root.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "talteno-libpkapps-tests-" + Environment.ProcessId);

        public static readonly string LogsDir = Path.Combine(Root, "logs");

        public static readonly string DataDir = Path.Combine(Root, "data");

        /// <summary>
        /// Static fields initialize in textual order, so Root, LogsDir and DataDir are set before
        /// Start runs.
        /// </summary>
        public static readonly int Port = Start();

        private static int Start()
        {
            // Deletes the whole temp root, app dirs and logs included, when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Directory.Delete(Root, true);
            int port = ApiServerOnLoopback.Start(DataDir, Path.Combine(Root, "cache"));
            string url = "http://127.0.0.1:" + port;
            // The library gets the loopback url in two of its arguments. The returned port is what
            // Port holds.
            LibpkappsNet.initLibpkappsNet(LogsDir, LibpkappsNet.OperatingSystemType.Linux64Bit, "tests", url, null, url);
            return port;
        }

        /// <summary>
        /// Publishes an app with versions 1 and 2 (or the given ids): a copy of /bin/sh as its main
        /// executable, a large binary and a one-byte file that v2 changes, an unchanged file, old.txt
        /// that v2 removes and new.txt that v2 adds. Returns its secret.
        /// </summary>
        public static string Publish(string compression, string password = null, bool useKeys = false, int first = 1, int second = 2)
        {
            // A fresh GUID-based secret keeps each published app apart in DataDir.
            string secret = "app" + Guid.NewGuid().ToString("N");
            string app = Path.Combine(DataDir, secret);
            var big = new byte[200000];
            // The fixed seed gives identical big.bin content each time. Only byte 1000 is
            // overwritten with the version, cast to its low 8 bits, so versions 1 and 2 differ in
            // that one byte.
            new Random(7).NextBytes(big);
            foreach (int version in new[] { first, second })
            {
                string files = Path.Combine(app, version.ToString(), "files");
                Directory.CreateDirectory(Path.Combine(files, "bin"));
                Directory.CreateDirectory(Path.Combine(files, "data"));
                // Copies /bin/sh as bin/app, so these tests need a host that has it.
                File.Copy("/bin/sh", Path.Combine(files, "bin", "app"));
                big[1000] = (byte) version;
                File.WriteAllBytes(Path.Combine(files, "data", "big.bin"), big);
                File.WriteAllText(Path.Combine(files, "data", "same.txt"), "same");
                File.WriteAllText(Path.Combine(files, "data", "small.txt"), version.ToString());
                // The first version gets old.txt and the second new.txt, each holding v plus its
                // id, for example "v2".
                File.WriteAllText(Path.Combine(files, version == first ? "old.txt" : "new.txt"), "v" + version);
                // sh -c runs the quoted script with app as $0. The script writes the version, the
                // passed arguments and FOO to ran.txt, then sleeps one second.
                File.WriteAllText(Path.Combine(app, version.ToString(), "version.json"),
                    "{\"label\":\"" + version + ".0\",\"mainExecutable\":\"bin/app\",\"mainExecutableArgs\":\"-c \\\"echo v" + version + " $* $FOO > ran.txt; sleep 1\\\" app\"}");
            }

            // password is written as JSON null when absent and as a quoted string otherwise.
            File.WriteAllText(Path.Combine(app, "app.json"), "{\"compression\":\"" + compression + "\",\"useKeys\":" + (useKeys ? "true" : "false") +
                ",\"password\":" + (password == null ? "null" : "\"" + password + "\"") + ",\"chunkSize\":65536,\"partSize\":100000}");
            return secret;
        }

        public static string Published(string secret, int version, string path) => Path.Combine(DataDir, secret, version.ToString(), "files", path);

        /// <summary>A new app dir created through createTalteNoAppDir.</summary>
        public static string CreateDir()
        {
            string dir = Path.Combine(Root, "apps", Guid.NewGuid().ToString("N"));
            Assert.Null(LibpkappsNet.createTalteNoAppDir(dir, null, false, false));
            return dir;
        }

        public static LibpkappsNet.TalteNoAppInstallTaskState Install(string dir, string secret, int version, string password = null, string key = null, bool cancel = false)
        {
            var started = new LibpkappsNet.StartTalteNoAppInstallTaskResult();
            // Entry points return null on success and an error code string otherwise, so each call
            // is asserted null.
            Assert.Null(LibpkappsNet.startTalteNoAppInstallTask(dir, null, secret, version, key, null, password, ref started));
            if (cancel)
            {
                // Cancelling right after start lets a test inspect the finished state of a
                // cancelled task.
                Assert.Null(LibpkappsNet.cancelTalteNoAppInstallTask(started.talteNoAppInstallTaskId));
            }

            var state = new LibpkappsNet.TalteNoAppInstallTaskState();
            // The same state struct is refilled by reference on each poll and returned once its
            // status is Finished.
            return Poll(() =>
            {
                Assert.Null(LibpkappsNet.getTalteNoAppInstallTaskState(started.talteNoAppInstallTaskId, ref state));
                return (state, state.status == LibpkappsNet.TalteNoAppInstallTaskStatus.Finished);
            });
        }

        public static LibpkappsNet.TalteNoAppUpdateTaskState Update(string dir, string secret, int version, bool cancel = false)
        {
            var started = new LibpkappsNet.StartTalteNoAppUpdateTaskResult();
            Assert.Null(LibpkappsNet.startTalteNoAppUpdateTask(dir, null, secret, version, null, null, null, ref started));
            if (cancel)
            {
                Assert.Null(LibpkappsNet.cancelTalteNoAppUpdateTask(started.talteNoAppUpdateTaskId));
            }

            var state = new LibpkappsNet.TalteNoAppUpdateTaskState();
            return Poll(() =>
            {
                Assert.Null(LibpkappsNet.getTalteNoAppUpdateTaskState(started.talteNoAppUpdateTaskId, ref state));
                return (state, state.status == LibpkappsNet.TalteNoAppUpdateTaskStatus.Finished);
            });
        }

        /// <summary>
        /// Fails with the text of the entry point's newest log when it returned an error code.
        /// </summary>
        public static void AssertNoError(string error, string contextName)
        {
            if (error == null)
            {
                return;
            }

            // Picks the most recently written log for this context. With none, the failure carries
            // just the error, because reader?.ReadToEnd() yields null.
            string log = Directory.GetFiles(LogsDir, "libpkapps_" + contextName + ".*.log.gz").OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
            using var reader = log == null ? null : new StreamReader(new GZipStream(File.OpenRead(log), CompressionMode.Decompress));
            Assert.Fail(error + Environment.NewLine + reader?.ReadToEnd());
        }

        /// <summary>
        /// Calls getState every 20 ms until it reports finished, failing the test once two minutes
        /// pass. finished is checked before the deadline, so a task that finishes late still
        /// returns its state.
        /// </summary>
        public static T Poll<T>(Func<(T state, bool finished)> getState)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var (state, finished) = getState();
                if (finished)
                {
                    return state;
                }

                Assert.True(watch.Elapsed < TimeSpan.FromMinutes(2), "task did not finish");
                Thread.Sleep(20);
            }
        }
    }
}
