/*
 * Builds filtered unpack info for Pack1 package files. It keeps only entries whose path also
 * appears in newFilesInfo and converts each kept entry through the injected per-file delegate with
 * the given chunk size. The output keeps the order of filesUnpackInfo. As in the sibling
 * functions, DelegateExecute validates the inputs and passes expected failures on while wrapping
 * unexpected ones in FunctionFatalError.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using System.Linq;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    public class GetFilteredAppRemotePack1FilesUnpackInfo
    {
        public GetFilteredAppRemotePack1FileUnpackInfoDelegate GetFilteredAppRemotePack1FileUnpackInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredAppRemotePack1FilesUnpackInfo(
            GetFilteredAppRemotePack1FileUnpackInfoDelegate getFilteredAppRemotePack1FileUnpackInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredAppRemotePack1FileUnpackInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredAppRemotePack1FileUnpackInfo = getFilteredAppRemotePack1FileUnpackInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> Execute(ImmutableArray<AppRemotePack1FileUnpackInfo> filesUnpackInfo, ImmutableArray
            <AppRemotePackageFileInfo> newFilesInfo, BytesCount chunkSize)
        {
            // Paths are compared as plain strings, so the match is exact and case-sensitive. Any
            // scans all of newFilesInfo for each entry, and the per-file delegate runs only for
            // entries that match. A duplicated entry in filesUnpackInfo yields duplicated output,
            // while duplicates in newFilesInfo change nothing. The query is only evaluated when
            // AsImmutable builds the array, so per-file delegate errors surface inside
            // DelegateExecute's try.
            return (from fileUnpackInfo in filesUnpackInfo
                    where
                        newFilesInfo.Any(x =>
                            (string) x.Path == (string) fileUnpackInfo.Path)
                    // HINT: filter out removed files
                    select
                        GetFilteredAppRemotePack1FileUnpackInfo(fileUnpackInfo, chunkSize))
                .AsImmutable();
        }

        private ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> DelegateExecute(ImmutableArray<AppRemotePack1FileUnpackInfo> filesUnpackInfo, ImmutableArray<AppRemotePackageFileInfo> newFilesInfo, BytesCount chunkSize)
        {
            // All three checks run before the try, so a validation failure propagates unlogged and
            // is not turned into FunctionFatalError.
            Arg.IsValid(filesUnpackInfo, nameof(filesUnpackInfo));
            Arg.IsValid(newFilesInfo, nameof(newFilesInfo));
            Arg.IsValid(chunkSize, nameof(chunkSize));

            try
            {
                return Execute(filesUnpackInfo, newFilesInfo, chunkSize);
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(GetFilteredAppRemotePack1FilesUnpackInfo)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(GetFilteredAppRemotePack1FilesUnpackInfo)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetFilteredAppRemotePack1FilesUnpackInfo)} finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        public GetFilteredAppRemotePack1FilesUnpackInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution builds a new instance around the container's per-file unpack-info
            // delegate and logging delegates.
            builder.Register<GetFilteredAppRemotePack1FilesUnpackInfoDelegate>(context =>
                new GetFilteredAppRemotePack1FilesUnpackInfo(
                    context.Resolve<GetFilteredAppRemotePack1FileUnpackInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        #region Logger

        /// <summary>
        /// Each helper builds a LogMessage at one fixed level with an optional exception and hands
        /// it to the injected Log delegate.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }

        #endregion
    }
}
