/*
 * Turns ranges of chunk indices into the inclusive byte ranges those chunks cover at a fixed chunk
 * size. Execute maps each range by itself; DelegateExecute checks the inputs and logs and wraps
 * failures in the same way as the other functions here; RegisterInContainer registers the delegate
 * from GetDelegate with Autofac, so callers resolve the delegate type.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using System.Linq;
    using TalteNo.Api;
    using TalteNo.Network;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    public class GetFilteredAppRemotePackageBytesRanges
    {
        private ImmutableArray<BytesRange> Execute(
            ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
            BytesCount chunkSize)
        {
            // Start is the first byte of the first chunk, and end is one byte before the chunk
            // that follows the last, so both ends are inclusive: chunks 2 to 3 at size 16 give
            // bytes 32 to 63. Whole chunks are kept, so a skip count inside the first chunk is not
            // applied here.
            return filteredChunksRanges.Select(
                chunksRange => new BytesRange(
                    chunksRange.StartChunkIndex * chunkSize,
                    (chunksRange.EndChunkIndex + 1) * chunkSize - 1)).AsImmutable();
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredAppRemotePackageBytesRanges(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private ImmutableArray<BytesRange> DelegateExecute(
            ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
            BytesCount chunkSize)
        {
            // Validation sits outside the try, so bad arguments escape without being logged or
            // wrapped.
            Arg.IsValid(filteredChunksRanges, "filteredChunksRanges");
            Arg.IsValid(chunkSize, "chunkSize");

            try
            {
                return Execute(
                    filteredChunksRanges,
                    chunkSize);

            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged as info and rethrown unchanged, not turned into a fatal
                // error.
                LogInfo("GetFilteredAppRemotePackageBytesRanges has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested call is rethrown as is, so it is not wrapped
                // twice.
                LogError("GetFilteredAppRemotePackageBytesRanges failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetFilteredAppRemotePackageBytesRanges finished with fatal error.", exception);
                // Any other exception is logged with its details and wrapped, so callers see one
                // fatal error type.
                throw new FunctionFatalError(exception);
            }
        }

        public GetFilteredAppRemotePackageBytesRangesDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder
                .Register((context) => new GetFilteredAppRemotePackageBytesRanges
                (
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                    .GetDelegate());
        }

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
