// Stand-in for the TalteNo API server, its content storage and its keys (licence) server, which
// can't be had here: a small HTTP server on 127.0.0.1 that serves the paths and JSON of the
// TalteNo.Api wire format from a data folder of published versions, computing summaries, xxHash32
// hashes, zip and pack1 packages and rdiff deltas itself. Its keys endpoint refuses every key, and
// sign-in with a key secret or an auth token is refused too: the licence checks stay in force.
//
// Usage: dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll <port> <data folder>
//
// Data folder:
//   <app secret>/app.json        { "displayName": "My App", "useKeys": false, "useToken": false,
//                                  "password": null, "compression": "zip" | "pack1",
//                                  "chunkSize": 0, "partSize": 0, "actions": [] }
//   <app secret>/<version id>/version.json   { "label": "1.0", "changelog": "..",
//                                  "mainExecutable": "bin/app", "mainExecutableArgs": "--flag" }
//   <app secret>/<version id>/files/...      the version's files
// Packages are built on first use into a temporary cache folder that is removed on exit.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ApiServer
{
    public static class Program
    {
        private static PosixSignalRegistration[] _signalRegistrations;

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: ApiServer <port> <data folder>");
                return 2;
            }

            string cacheDir = Path.Combine(Path.GetTempPath(), "talteno-apiserver-" + Environment.ProcessId);
            Directory.CreateDirectory(cacheDir);
            _signalRegistrations = new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT }
                .Select(signal => PosixSignalRegistration.Create(signal, context => DeleteDir(cacheDir))).ToArray();

            new Server(port, Path.GetFullPath(args[1]), new PackageBuilder(cacheDir)).Run();
            return 0;
        }

        private static void DeleteDir(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
