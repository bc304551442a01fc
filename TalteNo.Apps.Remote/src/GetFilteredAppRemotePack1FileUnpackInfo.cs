/*
 * Maps a byte span, given as an offset and a size, onto fixed-size chunks: which chunks hold it
 * and how many bytes of the first chunk come before it. Execute does the arithmetic;
 * DelegateExecute checks the arguments and logs and wraps failures; GetDelegate hands out
 * DelegateExecute as a delegate, and RegisterInContainer registers that delegate with Autofac so
 * callers resolve the delegate type rather than this class.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using TalteNo.Api;
    using TalteNo.Network;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    public class GetFilteredAppRemotePack1FileUnpackInfo
    {
        private FilteredAppRemotePack1FileUnpackInfo Execute(
            AppRemotePack1FileUnpackInfo fileUnpackInfo,
            BytesCount chunkSize)
        {
            // Integer division gives the chunk holding the first byte: offset 40 with chunk size
            // 16 gives chunk 2.
            var startChunkIndex = (long) fileUnpackInfo.Offset / (long) chunkSize;
            // The remainder is the number of bytes in that chunk before the span starts: 40 % 16 =
            // 8.
            var skipCount = (long) fileUnpackInfo.Offset % (long) chunkSize;
            // The -1 makes this the chunk of the last byte, not of the byte after it: size 24 ends
            // at byte 63, and 63 / 16 = 3, so the span uses chunks 2 to 3; without it, 64 / 16
            // would add chunk 4.
            var endChunkIndex = ((long) (fileUnpackInfo.Offset + fileUnpackInfo.Size) - 1) / (long) chunkSize;

            return new FilteredAppRemotePack1FileUnpackInfo(
                fileUnpackInfo.Path,
                fileUnpackInfo.Size,
                new BytesCount(skipCount),
                new FilteredAppRemotePackageChunksRange(startChunkIndex, endChunkIndex));
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredAppRemotePack1FileUnpackInfo(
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

        private FilteredAppRemotePack1FileUnpackInfo DelegateExecute(
            AppRemotePack1FileUnpackInfo fileUnpackInfo,
            BytesCount chunkSize)
        {
            // These checks run outside the try, so a failed check is not wrapped in
            // FunctionFatalError.
            Arg.IsValid(fileUnpackInfo, "fileUnpackInfo");
            Arg.IsValid(chunkSize, "chunkSize");

            try
            {
                return Execute(
                    fileUnpackInfo,
                    chunkSize);

            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught first, so it is logged as info and passes on unchanged
                // instead of becoming fatal.
                LogInfo("GetFilteredAppRemotePack1FileUnpackInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // This error was already wrapped by another function, so it is rethrown as is
                // rather than wrapped twice.
                LogError("GetFilteredAppRemotePack1FileUnpackInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetFilteredAppRemotePack1FileUnpackInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetFilteredAppRemotePack1FileUnpackInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder
                .Register((context) => new GetFilteredAppRemotePack1FileUnpackInfo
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
