/*
 * Autofac module that registers the platform and logging delegates shared by the IO operations,
 * then registers each operation's delegate. The constructor fixes the platform and replaces
 * missing log delegates with no-ops. Load registers those four delegates, and AutoLoad then calls
 * each operation's RegisterInContainer. Registration lambdas run only when a service is resolved,
 * so an operation can depend on delegates registered after it.
 */
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Core.Properties
{
    /// <summary>
    /// Module for registering the assembly delegates in dependency injection container.
    /// </summary>
    public class AssemblyModule : Module
    {
        private readonly GetCurrentPlatformTypeDelegate _getCurrentPlatformType;
        private readonly LogDelegate _log;
        private readonly BeginLogRegionDelegate _beginLogRegion;
        private readonly EndLogRegionDelegate _endLogRegion;

        public AssemblyModule(
            PlatformType platformType,
            LogDelegate log = null, 
            BeginLogRegionDelegate beginLogRegion = null,
            EndLogRegionDelegate endLogRegion = null)
        {
            // The platform type is captured once, so this delegate always returns the value given
            // here and never inspects the running system.
            _getCurrentPlatformType = () => platformType;
            // Null log arguments become do-nothing delegates, because the operations' constructors
            // assert that their logging delegates are non-null.
            _log = log ?? (_ => { });
            _beginLogRegion = beginLogRegion ?? (enabled => { });
            _endLogRegion = endLogRegion ?? (enabled => { });
        }

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Each lambda returns the same stored delegate instance on every resolution.
            builder.Register(context => _getCurrentPlatformType);
            builder.Register(context => _log);
            builder.Register(context => _beginLogRegion);
            builder.Register(context => _endLogRegion);

            AutoLoad(builder);
        }

        private void AutoLoad(ContainerBuilder builder)
        {
            // AddFileExecutableRightsIfRequired, for example, resolves
            // IsFileUnixExecutableDelegate and DoesFileExistDelegate from this container whenever
            // its own delegate is requested.
            AddFileExecutableRightsIfRequired.RegisterInContainer(builder);
            CombinePath.RegisterInContainer(builder);
            CopyFile.RegisterInContainer(builder);
            CreateDir.RegisterInContainer(builder);
            CreateFile.RegisterInContainer(builder);
            CreateParentDir.RegisterInContainer(builder);
            DeleteDir.RegisterInContainer(builder);
            DeleteDirIfExists.RegisterInContainer(builder);
            DeleteDirRecursively.RegisterInContainer(builder);
            DeleteDirRecursivelyIfExists.RegisterInContainer(builder);
            DeleteFile.RegisterInContainer(builder);
            DeleteFileIfExists.RegisterInContainer(builder);
            DoesBytesRangeInclude.RegisterInContainer(builder);
            DoesDirExist.RegisterInContainer(builder);
            DoesFileExist.RegisterInContainer(builder);
            DoesFileMagicBytesMatch.RegisterInContainer(builder);
            GetDirFreeSpaceBytesCount.RegisterInContainer(builder);
            GetFileLock.RegisterInContainer(builder);
            GetFileSize.RegisterInContainer(builder);
            GetJointBytesRange.RegisterInContainer(builder);
            GetParentPath.RegisterInContainer(builder);
            GetTempDir.RegisterInContainer(builder);
            GetBufferxxHash.RegisterInContainer(builder);
            GetFilexxHash.RegisterInContainer(builder);
            IsDirEmpty.RegisterInContainer(builder);
            IsFileCurrentPlatformExecutable.RegisterInContainer(builder);
            IsFileELFExecutable.RegisterInContainer(builder);
            IsFileOSXExecutable.RegisterInContainer(builder);
            IsFileUnixExecutable.RegisterInContainer(builder);
            IsFileWindowsExecutable.RegisterInContainer(builder);
            MoveDir.RegisterInContainer(builder);
            MoveDirOrFileToSafePlace.RegisterInContainer(builder);
            MoveFile.RegisterInContainer(builder);
            MoveFileOverwrite.RegisterInContainer(builder);
            ReadTextFromFile.RegisterInContainer(builder);
            StartProcess.RegisterInContainer(builder);
            WriteTextToFile.RegisterInContainer(builder);
        }
    }
}
