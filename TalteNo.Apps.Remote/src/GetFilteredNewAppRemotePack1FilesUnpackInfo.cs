/*
 * Computes new unpack info for a list of files by calling the injected per-file delegate once for
 * each file. Every call receives the same filtered chunk ranges and chunk size. Execute does the
 * mapping, while DelegateExecute validates the three inputs, runs Execute, logs cancellation and
 * errors, and wraps unexpected exceptions in FunctionFatalError. GetDelegate and
 * RegisterInContainer expose the work as GetFilteredNewAppRemotePack1FilesUnpackInfoDelegate,
 * built on a per-file delegate resolved from the container.
 */
using TalteNo.Core.CSharp;
using Autofac;
using System;
using System.Linq;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemotePack1FilesUnpackInfo
    {
        /// <summary>
        /// Select yields one result per input file in input order, so an empty file list gives an
        /// empty result.
        /// </summary>
        ImmutableArray<AppRemotePack1FileUnpackInfo> Execute(
            ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> filteredFilesUnpackInfo,
            ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
            BytesCount chunkSize)
        {
            return filteredFilesUnpackInfo.Select(filteredFileUnpackInfo =>
            {
                // Each call gets the whole filteredChunksRanges array rather than a slice, because
                // the per-file function looks up the new chunk index across all ranges.
                return GetFilteredNewAppRemotePack1FileUnpackInfo(filteredFileUnpackInfo, filteredChunksRanges, chunkSize);
            }).AsImmutable();
        }

        public GetFilteredNewAppRemotePack1FileUnpackInfoDelegate GetFilteredNewAppRemotePack1FileUnpackInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemotePack1FilesUnpackInfo(
            GetFilteredNewAppRemotePack1FileUnpackInfoDelegate getFilteredNewAppRemotePack1FileUnpackInfo,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredNewAppRemotePack1FileUnpackInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredNewAppRemotePack1FileUnpackInfo = getFilteredNewAppRemotePack1FileUnpackInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        ImmutableArray<AppRemotePack1FileUnpackInfo> DelegateExecute(
            ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> filteredFilesUnpackInfo,
            ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
            BytesCount chunkSize)
        {
            // Validation happens before the try block, so invalid arguments escape without logging
            // or FunctionFatalError wrapping.
            Arg.IsValid(filteredFilesUnpackInfo, "filteredFilesUnpackInfo");
            Arg.IsValid(filteredChunksRanges, "filteredChunksRanges");
            Arg.IsValid(chunkSize, "chunkSize");

            try
            {
                return Execute(filteredFilesUnpackInfo, filteredChunksRanges, chunkSize);
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(GetFilteredNewAppRemotePack1FilesUnpackInfo)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError, such as one the per-file function raises after its own
                // failure, is rethrown unchanged rather than wrapped a second time.
                LogError($"{nameof(GetFilteredNewAppRemotePack1FilesUnpackInfo)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and wrapped, so callers see
                // FunctionFatalError for unexpected failures.
                LogError($"{nameof(GetFilteredNewAppRemotePack1FilesUnpackInfo)} finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetFilteredNewAppRemotePack1FilesUnpackInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register((context) =>
                {
                    var function = new GetFilteredNewAppRemotePack1FilesUnpackInfo(
                        context.Resolve<GetFilteredNewAppRemotePack1FileUnpackInfoDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>());

                    // The container receives this function's delegate, so consumers depend on the
                    // delegate type rather than on the class.
                    return function.GetDelegate();
                }
            );
        }

        /// <summary>
        /// Each of these helpers wraps the message and optional exception in a LogMessage at a
        /// fixed level and forwards it to the injected Log delegate.
        /// </summary>
        void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
