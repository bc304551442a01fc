/*
 * Tells whether a byte position lies within a byte range, both ends included, through a delegate
 * obtained from the container. Execute does the comparison. DelegateExecute validates both
 * arguments and logs and wraps any unexpected failure in FunctionFatalError. RegisterInContainer
 * registers the delegate built from the logging dependencies.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class DoesBytesRangeInclude
    {
        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DoesBytesRangeInclude(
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
        /// Both bounds are inclusive: with Start 10 and End 20, positions 10 and 20 give true,
        /// while 9 and 21 give false. If Start exceeds End, every position fails one of the two
        /// tests, so the result is always false.
        /// </summary>
        private bool Execute(
            BytesRange range,
            BytesCount position)
        {
            if ((long) position < range.Start)
            {
                return false;
            }

            if ((long) position > range.End)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both arguments are validated before the try, so an invalid one is not logged or wrapped
        /// here. There is no handler parameter, and the bool from Execute is returned unchanged.
        /// </summary>
        private bool DelegateExecute(
            BytesRange range,
            BytesCount position)
        {
            Arg.IsValid(range, "range");
            Arg.IsValid(position, "position");
            
            try
            {
                return Execute(
                    range,
                    position);
            }
            catch (OperationCanceledException)
            {
                LogInfo("DoesBytesRangeInclude has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DoesBytesRangeInclude failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and rethrown as
                // FunctionFatalError, so callers see a single failure type.
                LogError("DoesBytesRangeInclude finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="DoesBytesRangeIncludeDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="DoesBytesRangeIncludeDelegate"/> delegate wrapping this class method.</returns>
        public DoesBytesRangeIncludeDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                new DoesBytesRangeInclude(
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
