/*
 * Shared setup for the updating tests. Apps are written as folders of version files plus an
 * app.json under a per-process temporary root. One API server stub is started lazily over that
 * root, on first container creation. Containers register the Core, Network, Api, patching, Apps,
 * Remote and Updating modules against that server. The remaining helpers create app roots, run
 * updates and read results back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Api;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Tests;

namespace TalteNo.Apps.Updating.Tests
{
    /// <summary>
    /// Runs stubs/ApiServer in this process on a free loopback port over a data folder the tests
    /// write, and builds containers from the parts' modules pointed at it.
    /// </summary>
    public static class TestEnvironment
    {
        /// <summary>
        /// Lazy starts the server once, on the first CreateContainer call, and every later
        /// container reuses its port.
        /// </summary>
        private static readonly Lazy<int> ServerPort = new Lazy<int>(StartServer);

        /// <summary>
        /// The process id in the folder name keeps parallel test processes from sharing a data
        /// folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "talteno-updating-tests-" + Environment.ProcessId);

        public static string DataDir => Path.Combine(Root, "data");

        public static string CacheDir => Path.Combine(Root, "cache");

        private static int StartServer()
        {
            // Cleanup is tied to process exit, so the whole root, including the app folders from
            // CreateAppDir, outlives individual tests.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Directory.Delete(Root, true);
            return ApiServerOnLoopback.Start(DataDir, CacheDir);
        }

        /// <summary>
        /// Writes a new app to the data folder; versions[i] is version i + 1, mapping file paths to
        /// contents. Returns its secret.
        /// </summary>
        public static string WriteApp(string compression, long chunkSize, bool useKeys, params Dictionary<string, string>[] versions)
        {
            // A fresh GUID-based secret gives each call its own app folder on the shared server.
            string secret = "app" + Guid.NewGuid().ToString("N");
            string appDir = Path.Combine(DataDir, secret);
            for (int i = 0; i < versions.Length; i++)
            {
                // A null entry writes no files for that version, but later versions keep their
                // numbers, e.g. { v1, null, v3 } yields folders 1 and 3.
                if (versions[i] == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, string> file in versions[i])
                {
                    string path = Path.Combine(appDir, (i + 1).ToString(), "files", file.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, file.Value);
                }
            }

            // app.json carries only the compression, chunk size and useKeys flag; the version
            // folders come from the loop above.
            File.WriteAllText(Path.Combine(appDir, "app.json"),
                "{ \"compression\": \"" + compression + "\", \"chunkSize\": " + chunkSize + ", \"useKeys\": " +
                (useKeys ? "true" : "false") + " }");
            return secret;
        }

        public static IContainer CreateContainer(ConcurrentQueue<LogMessage> log = null, Action<ContainerBuilder> overrides = null)
        {
            int port = ServerPort.Value;
            // Log messages are collected only when a queue is passed; otherwise they are dropped.
            var coreModule = new Core.Properties.AssemblyModule(PlatformType.Linux64, message => log?.Enqueue(message));
            var networkModule = new Network.Properties.AssemblyModule(coreModule);
            var server = new ApiConnectionSettings(new ApiConnectionServer("127.0.0.1", "/", port, false),
                ImmutableArray<ApiConnectionServer>.Empty);
            var appsModule = new Apps.Properties.AssemblyModule(coreModule);
            var remoteModule = new Remote.Properties.AssemblyModule(coreModule);

            var builder = new ContainerBuilder();
            builder.RegisterModule(coreModule);
            builder.RegisterModule(networkModule);
            builder.RegisterModule(new Api.Properties.AssemblyModule("tests", server, server, coreModule, networkModule));
            builder.RegisterModule(new Librsync.Properties.AssemblyModule());
            builder.RegisterModule(new LibTurboPatch.Properties.AssemblyModule());
            builder.RegisterModule(appsModule);
            builder.RegisterModule(remoteModule);
            builder.RegisterModule(new Properties.AssemblyModule(coreModule, networkModule, appsModule, remoteModule));
            // Overrides are registered after every module, so under Autofac's default behaviour
            // their registrations win over the modules' own.
            overrides?.Invoke(builder);
            return builder.Build();
        }

        /// <summary>
        /// Creates an empty app root dir in a new temporary folder.
        /// </summary>
        public static App CreateAppDir(IContainer container)
        {
            var app = new App(new Core.IO.Path(Path.Combine(Root, "apps", Guid.NewGuid().ToString("N"))));
            // The folder is created by the app root delegate, so it starts out as an empty app
            // root.
            container.Resolve<CreateAppRootDirDelegate>()(app, false, false, null, null, null, null);
            return app;
        }

        public static AppRemote RemoteOf(string secret)
        {
            return new AppRemote(new AppSecret(secret), null);
        }

        /// <summary>
        /// Updates the app to the version; a failure the update reports throws.
        /// </summary>
        public static void Update(IContainer container, App app, string secret, int versionId)
        {
            container.Resolve<UpdateAppDelegate>()(app, RemoteOf(secret), new AppVersionId(versionId), null, null,
                AppValidationMode.MetaData, _ => { }, CancellationToken.None);
        }

        public static UpdateAppContext Context(App app, string secret, int versionId)
        {
            return new UpdateAppContext(app, RemoteOf(secret), new AppVersionId(versionId), null, null);
        }

        public static string ReadAppFile(App app, string path)
        {
            string fullPath = Path.Combine(app.Path.Value, path);
            // A missing file reads as null, so tests can assert that an update removed it.
            return File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;
        }

        public static Dictionary<string, string> Files(params string[] pathsAndContents)
        {
            // Pairs consecutive arguments, e.g. Files("a.txt", "1", "b.txt", "2") gives { a.txt:
            // 1, b.txt: 2 }. A trailing unpaired argument is dropped by the integer division, and
            // a repeated path throws from ToDictionary.
            return Enumerable.Range(0, pathsAndContents.Length / 2)
                .ToDictionary(i => pathsAndContents[2 * i], i => pathsAndContents[2 * i + 1]);
        }
    }
}
