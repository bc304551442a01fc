/*
 * Builds a stream for a whole package by choosing one of two injected builders, depending on
 * whether chunk information is present. Execute passes the sources and total size through to the
 * chosen builder. DelegateExecute adds argument checks and the shared logging and
 * exception-wrapping pattern. RegisterInContainer registers the resulting delegate with Autofac.
 */
using System;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPackageStream
    {
        /// <summary>
        /// When chunksInfo has a value, it is unwrapped and passed to the chunked builder. When it
        /// is null, the builder without chunks is used. Both builders receive the same sources and
        /// size.
        /// </summary>
        private IPackageStreamDisposable Execute(ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo, AppRemotePackageChunksInfo? chunksInfo, BytesCount size)
        {
            if (chunksInfo != null)
            {
                return GetPackageWithChunksStream(sourcesInfo, chunksInfo.Value, size);
            }

            return GetPackageWithoutChunksStream(sourcesInfo, size);
        }

        public GetPackageStream(GetPackageWithChunksStreamDelegate getPackageWithChunksStream, GetPackageWithoutChunksStreamDelegate getPackageWithoutChunksStream, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getPackageWithChunksStream);
            Assert.IsNotNull(getPackageWithoutChunksStream);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetPackageWithChunksStream = getPackageWithChunksStream;
            GetPackageWithoutChunksStream = getPackageWithoutChunksStream;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// All three arguments are validated before any builder is called. Cancellation is logged
        /// and rethrown, FunctionFatalError passes through, and other exceptions are logged and
        /// wrapped in FunctionFatalError.
        /// </summary>
        private IPackageStreamDisposable DelegateExecute(ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo, AppRemotePackageChunksInfo? chunksInfo, BytesCount size)
        {
            Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
            Arg.IsValid(chunksInfo, nameof(chunksInfo));
            Arg.IsValid(size, nameof(size));

            try
            {
                return Execute(sourcesInfo, chunksInfo, size);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPackageStream has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPackageStream failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPackageStream finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Returns DelegateExecute bound to this instance, so callers always go through validation
        /// and wrapping.
        /// </summary>
        public GetPackageStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Both stream-builder delegates must be registered, along with the three logging
            // delegates. Each resolution creates a new instance.
            builder.Register<GetPackageStreamDelegate>(context => new GetPackageStream(
                context.Resolve<GetPackageWithChunksStreamDelegate>(),
                context.Resolve<GetPackageWithoutChunksStreamDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        //
        // Parameters and properties
        //

        public GetPackageWithChunksStreamDelegate GetPackageWithChunksStream { get; }

        public GetPackageWithoutChunksStreamDelegate GetPackageWithoutChunksStream { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        //
        // Logging methods
        //

        private void LogTrace(string message, Exception exception = null)
        {
            // These helpers wrap the message and the optional exception in a LogMessage at the
            // named level for the injected Log delegate.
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
    }
}
