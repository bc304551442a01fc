using System;
using System.IO;
using System.Threading.Tasks;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;
using Xunit;
using Path = TalteNo.Core.IO.Path;
using Assert = Xunit.Assert;

namespace TalteNo.Core.Tests
{
    public class CoreTests : IDisposable
    {
        private readonly IContainer _container;
        private readonly string _dir;

        public CoreTests()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new TalteNo.Core.Properties.AssemblyModule(PlatformType.Linux64));
            _container = builder.Build();
            _dir = Directory.CreateTempSubdirectory("core-tests").FullName;
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private T Get<T>() => _container.Resolve<T>();

        private Path FilePath(string name, params byte[] content)
        {
            string path = System.IO.Path.Combine(_dir, name);
            File.WriteAllBytes(path, content);
            return new Path(path);
        }

        [Fact]
        public void PathRulesAndCombining()
        {
            Assert.Throws<ValidationFailed>(() => new Path(""));
            Assert.Throws<ValidationFailed>(() => new Path("a\\b"));
            Assert.Throws<ValidationFailed>(() => new Path("a//b"));
            Assert.Throws<ValidationFailed>(() => new Path("a/b/"));

            var combine = Get<CombinePathDelegate>();
            Assert.Equal("a/b/c", combine(new Path("a/b"), new Path("c")).Value);
            Assert.Equal("/c", combine(new Path("a"), new Path("/c")).Value);
            Assert.Throws<ArgNotValid>(() => combine(default(Path), new Path("c")));
            Assert.Equal("a", Get<GetParentPathDelegate>()(new Path("a/b"))?.Value);
        }

        [Fact]
        public void BytesRangesJoinWhenTheyOverlap()
        {
            var join = Get<GetJointBytesRangeDelegate>();
            Assert.Equal((30L, 50L), Pair(join(new BytesRange(10, 50), new BytesRange(30, 80))));
            Assert.Equal((30L, 50L), Pair(join(new BytesRange(30, 80), new BytesRange(10, 50))));
            Assert.Equal((20L, 30L), Pair(join(new BytesRange(10, 50), new BytesRange(20, 30))));
            Assert.Equal((50L, 50L), Pair(join(new BytesRange(10, 50), new BytesRange(50, 60))));
            Assert.Null(join(new BytesRange(10, 50), new BytesRange(51, 60)));
            Assert.Throws<ValidationFailed>(() => new BytesRange(5, 4));
        }

        private static (long, long) Pair(BytesRange? range) => (range.Value.Start, range.Value.End);

        [Fact]
        public void ExecutablesAreToldByTheirMagicBytes()
        {
            var isExecutable = Get<IsFileCurrentPlatformExecutableDelegate>();
            Assert.True(isExecutable(FilePath("elf", 0x7F, 0x45, 0x4C, 0x46, 2, 1)));
            Assert.False(isExecutable(FilePath("text", (byte) 'h', (byte) 'i', 0, 0, 0)));
            Assert.False(isExecutable(FilePath("short", 0x7F)));
            Assert.True(Get<IsFileWindowsExecutableDelegate>()(FilePath("app.EXE", 0)));
            Assert.False(Get<IsFileWindowsExecutableDelegate>()(FilePath("app.exe.bak", 0)));

            Path missing = new Path(System.IO.Path.Combine(_dir, "missing"));
            Assert.Throws<NotExistingFile>(() => isExecutable(missing));
            Assert.False(isExecutable(missing, null, _ => false));
        }

        [Fact]
        public void TempDirIsDeletedWithItsContentOnDispose()
        {
            string path;
            using (ITempDirDisposable tempDir = Get<GetTempDirDelegate>()())
            {
                path = tempDir.Path;
                Assert.True(Directory.Exists(path));
                File.WriteAllText(System.IO.Path.Combine(path, "file"), "x");
                Directory.CreateDirectory(System.IO.Path.Combine(path, "sub"));
            }

            Assert.False(Directory.Exists(path));
        }

        [Fact]
        public void SecondLockOnALockedFileIsRefused()
        {
            var getLock = Get<GetFileLockDelegate>();
            Path path = FilePath("lock", 1);
            Assert.Throws<NotExistingFile>(() => getLock(new Path(_dir + "/none")));
            using (getLock(path))
            {
                Assert.Throws<FileAlreadyInUse>(() => getLock(path));
                Assert.Null(getLock(path, null, null, _ => null));
            }

            using (getLock(path))
            {
            }
        }

        [Fact]
        public void xxHashOfKnownInput()
        {
            byte[] abc = { (byte) 'a', (byte) 'b', (byte) 'c' };
            Hash fileHash = Get<GetFilexxHashDelegate>()(FilePath("abc", abc), new xxHashSeed(0));
            Assert.Equal(new byte[] { 0xFF, 0x53, 0xD1, 0x32 }, fileHash.Value);

            var padded = new byte[] { 9, (byte) 'a', (byte) 'b', (byte) 'c' };
            Hash bufferHash = Get<GetBufferxxHashDelegate>()(
                new Buffer<byte>(padded, new BufferOffset(1), new BufferLength(3)), new xxHashSeed(0));
            Assert.Equal(fileHash.Value, bufferHash.Value);
        }

        [Fact]
        public void FreeSpaceAndFileSizeOfRealFiles()
        {
            Assert.Equal(5, Get<GetFileSizeDelegate>()(FilePath("five", 1, 2, 3, 4, 5)).Value);
            Assert.Throws<NotExistingFile>(() => Get<GetFileSizeDelegate>()(new Path(_dir + "/none")));

            long free = Get<GetDirFreeSpaceBytesCountDelegate>()(new Path(_dir)).Value;
            Assert.Equal(new DriveInfo(_dir).AvailableFreeSpace, free, 64L * 1024 * 1024);
            Assert.True(free > 0);
            Assert.Throws<NotExistingDir>(() => Get<GetDirFreeSpaceBytesCountDelegate>()(new Path(_dir + "/none")));
        }

        [Fact]
        public async Task LastingIOErrorsEndTheRetriesWithFatalError()
        {
            Path file = FilePath("file", 1);
            Path tooLong = new Path(System.IO.Path.Combine(_dir, new string('a', 300)));
            Task AssertFatal(Action call) =>
                Assert.ThrowsAsync<FunctionFatalError>(() => Task.Run(call).WaitAsync(TimeSpan.FromSeconds(60)));

            await Task.WhenAll(
                AssertFatal(() => Get<DeleteDirRecursivelyDelegate>()(tooLong)),
                AssertFatal(() => Get<DeleteFileDelegate>()(tooLong)),
                AssertFatal(() => Get<WriteTextToFileDelegate>()(tooLong, new Text("x"))),
                AssertFatal(() => Get<ReadTextFromFileDelegate>()(tooLong)),
                AssertFatal(() => Get<MoveFileOverwriteDelegate>()(file, tooLong)),
                AssertFatal(() => Get<MoveDirDelegate>()(new Path(Directory.CreateDirectory(_dir + "/dir").FullName), tooLong)));
        }
    }
}
