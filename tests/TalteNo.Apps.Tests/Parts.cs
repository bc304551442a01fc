using System;
using System.Diagnostics;
using System.IO;
using Autofac;
using TalteNo.Core;
using Xunit;

namespace TalteNo.Apps.Tests
{
    /// <summary>
    /// The container the parts run in, as the host builds it, and a fresh temp dir per test.
    /// </summary>
    public abstract class Parts : IDisposable
    {
        protected readonly IContainer Container;

        protected readonly string Dir = Directory.CreateTempSubdirectory("talteno-apps-tests-").FullName;

        protected Parts()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new Properties.AssemblyModule(new Core.Properties.AssemblyModule(PlatformType.Linux64)));
            builder.RegisterModule(new Librsync.Properties.AssemblyModule());
            builder.RegisterModule(new LibTurboPatch.Properties.AssemblyModule());
            Container = builder.Build();
        }

        protected T Get<T>() => Container.Resolve<T>();

        protected string At(string relativePath) => System.IO.Path.Combine(Dir, relativePath);

        /// <summary>
        /// Makes a librsync delta from oldFile to newFile with Debian's rdiff.
        /// </summary>
        protected string Delta(string oldFile, string newFile)
        {
            string signature = At("rdiff.sig"), delta = At("rdiff.delta");
            Rdiff("signature", oldFile, signature);
            Rdiff("delta", signature, newFile, delta);
            return delta;
        }

        private static void Rdiff(params string[] args)
        {
            using var process = Process.Start(new ProcessStartInfo("rdiff", args));
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        public void Dispose()
        {
            Container.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
