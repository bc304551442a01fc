/*
 * Joins two paths with System.IO.Path.Combine, then normalizes the result to forward slashes with
 * no trailing slash. The step is exposed as a CombinePathDelegate for the container.
 * DelegateExecute validates both arguments before calling Execute, and wraps any unexpected
 * failure in FunctionFatalError after logging it.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class CombinePath
    {
        /// <summary>
        /// As with Path.Combine, a rooted second path replaces the first. For example, first a/b
        /// and second c/ combine to a/b/c/, which trimming turns into a/b/c; any backslash
        /// separators become forward slashes first.
        /// </summary>
        private Path Execute(Path first, Path second)
        {
            return new Path(
                System.IO.Path.Combine(first, second)
                    .Replace('\\', '/')
                    .TrimEnd('/'));
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public CombinePath(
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

        /// <summary>
        /// This operation takes no handler parameters, so every failure other than cancellation and
        /// FunctionFatalError ends as a logged FunctionFatalError. Any exception from the
        /// Arg.IsValid checks escapes before the try.
        /// </summary>
        private Path DelegateExecute(
            Path first,
            Path second)
        {
            Arg.IsValid(first, nameof(first));
            Arg.IsValid(second, nameof(second));

            try
            {
                return Execute(
                    first,
                    second);
            }
            catch (OperationCanceledException)
            {
                LogInfo("CombinePath has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from another function is rethrown as it is, so it is not
                // wrapped again.
                LogError("CombinePath failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                LogError("CombinePath finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Gets the delegate object for this operation.
        /// </summary>
        /// <returns>CombinePathDelegate delegate.</returns>
        public CombinePathDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers CombinePath in a specified container builder.
        /// </summary>
        /// <param name="builder">Container builder to register in.</param>
        public static void RegisterInContainer(global::Autofac.ContainerBuilder builder)
        {
            // Only the three logging delegates are resolved here, and the registered service is
            // CombinePathDelegate.
            builder.Register(context => new CombinePath(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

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
    }
}
