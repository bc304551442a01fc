/*
 * Computes the overlap of two byte ranges and exposes it as a GetJointBytesRangeDelegate built
 * through Autofac. The start comes from the injected DoesBytesRangeInclude check and the end is
 * the smaller of the two ends; ranges with no overlap give null. Callers hold only the delegate.
 * Its wrapper validates both ranges, logs any unexpected exception and wraps it in
 * FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class GetJointBytesRange
    {
        /// <summary>
        /// For an overlap to exist, whichever range starts later must start inside the other one.
        /// For range 0..10 and other 5..20, 5 lies in 0..10, so start is 5 and end is min(10, 20) =
        /// 10, which gives 5..10. For 0..4 and 6..9, neither start lies in the other range, so the
        /// result is null. DoesBytesRangeInclude decides whether a range that ends exactly where
        /// the other begins counts as overlapping.
        /// </summary>
        private BytesRange? Execute(BytesRange range, BytesRange other)
        {
            long start;

            if (DoesBytesRangeInclude(range, new BytesCount(other.Start)))
            {
                start = other.Start;
            }
            else if (DoesBytesRangeInclude(other, new BytesCount(range.Start)))
            {
                start = range.Start;
            }
            else
            {
                return null;
            }

            long end = Math.Min(range.End, other.End);

            return new BytesRange(start, end);
        }

        public DoesBytesRangeIncludeDelegate DoesBytesRangeInclude { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetJointBytesRange(
            DoesBytesRangeIncludeDelegate doesBytesRangeInclude,
            LogDelegate log, 
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(doesBytesRangeInclude);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesBytesRangeInclude = doesBytesRangeInclude;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private BytesRange? DelegateExecute(BytesRange range, BytesRange other)
        {
            // These checks run before the try, so an invalid range escapes as thrown and is
            // neither logged nor wrapped.
            Arg.IsValid(range, nameof(range));
            Arg.IsValid(other, nameof(other));

            try
            {
                return Execute(range, other);
            }
            catch (OperationCanceledException) 
            {
                LogInfo("GetJointBytesRange has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) 
            {
                // A FunctionFatalError here arrives already in wrapped form from a called
                // delegate, so it is rethrown unchanged rather than wrapped a second time.
                LogError("GetJointBytesRange failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetJointBytesRange finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetJointBytesRangeDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory that yields the delegate rather than the class, so consumers
            // depend on GetJointBytesRangeDelegate. Each resolution builds an instance from the
            // resolved dependencies.
            builder.Register(context =>
            {
                var getJointBytesRange = new GetJointBytesRange(
                    context.Resolve<DoesBytesRangeIncludeDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return getJointBytesRange.GetDelegate();
            });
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
