using System;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Apps.Remote;
using Xunit;
using static TalteNo.Apps.Updating.Tests.TestEnvironment;
namespace TalteNo.Apps.Updating.Tests
{
    public class DebugTmp
    {
        [Fact]
        public void Dump()
        {
            string secret = WriteApp("zip", 0, false, Files("a.txt", "alpha", "dir/b.bin", "bbbb"));
            var log = new System.Collections.Concurrent.ConcurrentQueue<TalteNo.Core.CSharp.LogMessage>();
            using IContainer container = CreateContainer(log);
            App app = CreateAppDir(container);
            var remote = container.Resolve<GetAppRemoteVersionEntryPathsDelegate>()(RemoteOf(secret), new AppVersionId(1), CancellationToken.None, null);
            Console.WriteLine("REMOTE: " + string.Join(" | ", remote.Select(x => x.Value)));
            var strat = container.Resolve<Strategy.GetUpdateStrategyDelegate>()(Context(app, secret, 1), AppValidationMode.MetaData, CancellationToken.None);
            Console.WriteLine("FILES: " + string.Join(" | ", strat.FileStrategies.Select(x => x.Path.Value)));
            Console.WriteLine("DIRS: " + string.Join(" | ", strat.DirsToCreate.Select(x => x.Value)));
            Update(container, app, secret, 1);
            var local = container.Resolve<GetAppEntryPathsDelegate>()(app, null);
            Console.WriteLine("LOCAL: " + string.Join(" | ", local.Select(x => x.Value)));
            foreach (var m in log) if (true) Console.WriteLine("LOG " + m.Type + " " + m.Message + " " + m.Exception?.Message);
            Console.WriteLine("DISK: " + string.Join(" | ", System.IO.Directory.EnumerateFileSystemEntries(app.Path.Value, "*", System.IO.SearchOption.AllDirectories)));
        }
    }
}
