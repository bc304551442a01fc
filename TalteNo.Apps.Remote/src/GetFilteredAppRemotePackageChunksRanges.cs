/*
 * Takes the per-file unpack info of the chosen files, pulls out each file's chunk range, and
 * returns whatever the injected merge delegate makes of that list. Callers reach it through the
 * delegate from GetDelegate, which validates the input, runs Execute and routes every failure
 * through the logging and error handling in DelegateExecute. The container registration supplies
 * the merge and logging delegates to the constructor, which checks them before any call can run.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using System.Linq;
    using TalteNo.Api;
    using TalteNo.Network;
    using TalteNo.Core.CSharp;

    /// <summary>
    /// Collects the chunk ranges of the chosen files and merges them, so shared or adjacent chunks
    /// are not downloaded twice.
    /// </summary>
    public class GetFilteredAppRemotePackageChunksRanges
    {
        private ImmutableArray<FilteredAppRemotePackageChunksRange> Execute(
            ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> filteredFilesUnpackInfo)
        {
            // The ranges keep file order here; any sorting or deduplication is left to the merge
            // delegate.
            var chunksRanges = filteredFilesUnpackInfo.Select(
                x => x.ChunksRange).AsImmutable();

            // The merged result replaces the per-file list, so the output can have fewer ranges
            // than the input files.
            chunksRanges = GetMergedFilteredAppRemotePackageChunksRange(chunksRanges);

            return chunksRanges;
        }

        /// <summary>
        /// Called once per Execute, and its result is returned unchanged, so the shape and order of
        /// the output depend wholly on this delegate.
        /// </summary>
        public GetMergedFilteredAppRemotePackageChunksRangeDelegate GetMergedFilteredAppRemotePackageChunksRange { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredAppRemotePackageChunksRanges(
            GetMergedFilteredAppRemotePackageChunksRangeDelegate getMergedFilteredAppRemotePackageChunksRange,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // All four delegates are checked here so Execute and the log helpers can call them
            // without null checks.
            Assert.IsNotNull(getMergedFilteredAppRemotePackageChunksRange);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetMergedFilteredAppRemotePackageChunksRange = getMergedFilteredAppRemotePackageChunksRange;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// An empty file list is passed on to the merge delegate; this method adds no special case
        /// for it.
        /// </summary>
        private ImmutableArray<FilteredAppRemotePackageChunksRange> DelegateExecute(
            ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> filteredFilesUnpackInfo)
        {
            // Validation sits outside the try block, so an invalid list fails on its own and is
            // never wrapped as a FunctionFatalError.
            Arg.IsValid(filteredFilesUnpackInfo, "filteredFilesUnpackInfo");

            try
            {
                return Execute(
                    filteredFilesUnpackInfo);

            }
            catch (OperationCanceledException)
            {
                // Cancellation, including any raised inside the merge delegate, is logged at info
                // level and rethrown unchanged.
                LogInfo("GetFilteredAppRemotePackageChunksRanges has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from the merge delegate is logged but rethrown as is, so it
                // is not wrapped a second time.
                LogError("GetFilteredAppRemotePackageChunksRanges failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is wrapped, so callers handle a single fatal error type.
                LogError("GetFilteredAppRemotePackageChunksRanges finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance, so validation and error handling always
        /// run around Execute.
        /// </summary>
        public GetFilteredAppRemotePackageChunksRangesDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The container exposes only the delegate type, and each resolution builds a new instance,
        /// since Autofac's default lifetime is per dependency.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder
                .Register((context) => new GetFilteredAppRemotePackageChunksRanges
                (
                    context.Resolve<GetMergedFilteredAppRemotePackageChunksRangeDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                    .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of one level and
        /// sends it through the injected Log delegate.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Trace, exception: exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Info, exception: exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Warning, exception: exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Error, exception: exception));
        }
    }
}
