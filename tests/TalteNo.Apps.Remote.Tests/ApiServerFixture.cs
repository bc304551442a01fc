/*
 * Serves one known remote app to the remote-part tests. The constructor writes the app definition
 * and the files of versions 1 and 2 into a fresh temporary data folder. It then starts the API
 * server stub over that folder and a second temporary cache folder, and builds an Autofac
 * container whose Api module targets the port the stub returns. Tests call the server only through
 * Container and check results against the source files located by FilePath. Dispose releases the
 * container before deleting both folders.
 */
using System;
using System.IO;
using Autofac;
using TalteNo.Api;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Tests;

namespace TalteNo.Apps.Remote.Tests
{
    /// <summary>
    /// Writes a data folder with one app of two versions (pack1, chunks of 64 bytes, package parts
    /// of 100 bytes, password "pw"), starts stubs/ApiServer on loopback in this process and builds the
    /// container of the Core, Network, Api and Apps.Remote modules against it.
    /// </summary>
    public class ApiServerFixture : IDisposable
    {
        /// <summary>
        /// These values are written into app.json below and are also what the tests derive chunk
        /// and part boundaries from, so changing one here keeps the server and the assertions in
        /// step.
        /// </summary>
        public const string Secret = "remote-app";
        public const string Password = "pw";
        public const long ChunkSize = 64;
        public const long PartSize = 100;

        private readonly string _cacheDir = Directory.CreateTempSubdirectory("apps-remote-cache").FullName;

        public string DataDir { get; }
        public int Port { get; }
        public IContainer Container { get; }

        public ApiServerFixture()
        {
            DataDir = Directory.CreateTempSubdirectory("apps-remote-tests").FullName;
            Write(Secret + "/app.json", "{ \"displayName\": \"Remote\", \"password\": \"" + Password +
                "\", \"compression\": \"pack1\", \"chunkSize\": " + ChunkSize + ", \"partSize\": " + PartSize + " }");
            // Seed 1 yields the same 300 bytes on every run, and both versions get that same
            // content for dir/c.bin, which spans several 64-byte chunks.
            var random = new byte[300];
            new Random(1).NextBytes(random);
            foreach (int version in new[] {1, 2})
            {
                Write(Secret + "/" + version + "/files/a.txt", version == 1 ? "one" : "two two");
                Write(Secret + "/" + version + "/files/b.txt", "same");
                Directory.CreateDirectory(FilePath(version, "dir"));
                File.WriteAllBytes(FilePath(version, "dir/c.bin"), random);
            }

            // These two files exist only in version 2, so a diff from version 1 lists them as
            // added rather than patched.
            Write(Secret + "/2/files/new.txt", "new");
            Write(Secret + "/2/files/newdir/d.txt", "d");

            // The returned port is the only link between the stub and the container built below.
            Port = ApiServerOnLoopback.Start(DataDir, _cacheDir);

            var core = new TalteNo.Core.Properties.AssemblyModule(PlatformType.Linux64);
            var network = new TalteNo.Network.Properties.AssemblyModule(core);
            var settings = new ApiConnectionSettings(new ApiConnectionServer("127.0.0.1", "/", Port, false),
                ImmutableArray<ApiConnectionServer>.Empty);
            var builder = new ContainerBuilder();
            // The same settings object is passed twice, so both server arguments of the Api module
            // point at the one loopback stub.
            builder.RegisterModule(new TalteNo.Api.Properties.AssemblyModule("tests", settings, settings, core, network));
            builder.RegisterModule(new TalteNo.Apps.Remote.Properties.AssemblyModule(core));
            Container = builder.Build();
        }

        public string FilePath(int version, string path)
        {
            // Resolves to the source file under <DataDir>/<secret>/<version>/files, e.g. version 2
            // and "a.txt" give .../remote-app/2/files/a.txt.
            return Path.Combine(DataDir, Secret, version.ToString(), "files", path);
        }

        private void Write(string path, string text)
        {
            string fullPath = Path.Combine(DataDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, text);
        }

        public void Dispose()
        {
            // The container is disposed first, while the folders still exist, and only then are
            // the cache and data folders removed recursively.
            Container.Dispose();
            Directory.Delete(_cacheDir, true);
            Directory.Delete(DataDir, true);
        }
    }
}
