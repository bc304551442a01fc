/*
 * Maps a byte position within a package source onto the part that holds it and the offset inside
 * that part. Execute walks the part list and adds up sizes to find the match. DelegateExecute
 * validates the context and runs Execute inside the logging and exception-wrapping pattern.
 * GetDelegate exposes that wrapper as a delegate, and RegisterInContainer registers a builder for
 * it with Autofac.
 */
using System;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPackageSourcePartStreamRequest
    {
        /// <summary>
        /// Parts are treated as laid end to end in list order, and a running start offset is kept.
        /// Example with sizes 100, 50 and 200 at position 120: part 0 ends at 100, and 120 is not
        /// below that, so the offset becomes 100. Part 1 ends at 150, so it is returned with an
        /// in-part offset of 20. A position at or past the total size, or an empty part list, gives
        /// null, which callers read as end of data.
        /// </summary>
        private PackageSourcePartStreamRequest? Execute(PackageSourceStreamContext context)
        {
            long partOffset = 0L;

            foreach (AppRemotePackageSourcePartInfo partInfo in context.Info.PartsInfo)
            {
                long partEnd = partOffset + partInfo.Size;

                // The check is strictly less-than, so a position exactly at a part's end falls to
                // the next part, and a zero-size part never matches.
                if (context.Position < partEnd)
                {
                    return new PackageSourcePartStreamRequest(partInfo, new BytesCount(context.Position - partOffset));
                }

                partOffset = partEnd;
            }

            return null;
        }

        public GetPackageSourcePartStreamRequest(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// A cancellation is logged and rethrown. A FunctionFatalError is rethrown as is so it is
        /// not wrapped twice. Any other exception is logged and wrapped in FunctionFatalError.
        /// </summary>
        private PackageSourcePartStreamRequest? DelegateExecute(PackageSourceStreamContext context)
        {
            Arg.IsValid(context, nameof(context));

            try
            {
                return Execute(context);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPackageSourcePartStreamRequest has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPackageSourcePartStreamRequest failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPackageSourcePartStreamRequest finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetPackageSourcePartStreamRequestDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolution builds a fresh instance from the container's logging delegates and hands
        /// out only its bound delegate.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetPackageSourcePartStreamRequestDelegate>(context => new GetPackageSourcePartStreamRequest(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        //
        // Parameters and properties
        //

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        //
        // Logging methods
        //

        private void LogTrace(string message, Exception exception = null)
        {
            // Each helper wraps the message and the optional exception, which may be null, in a
            // LogMessage at its level and passes it to the injected Log delegate.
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
