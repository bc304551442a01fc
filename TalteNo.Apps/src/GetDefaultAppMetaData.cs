/*
 * Supplies a default AppMetaData through a delegate that the Autofac container hands out.
 * RegisterInContainer builds an instance from the container's logging delegates and registers its
 * GetDelegate result. Calling that delegate runs DelegateExecute, which calls Execute and logs
 * failures through the injected Log delegate, turning unexpected exceptions into
 * FunctionFatalError.
 */
namespace TalteNo.Apps
{
    using System;
    using Autofac;
    using TalteNo.Core.CSharp;

    public class GetDefaultAppMetaData
    {
        /// <summary>
        /// Each delegate is checked with Assert.IsNotNull before being stored, so the Log helpers
        /// below can call Log without a null check.
        /// </summary>
        public GetDefaultAppMetaData(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            {
                Assert.IsNotNull(log);
                Assert.IsNotNull(beginLogRegion);
                Assert.IsNotNull(endLogRegion);
            }
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Builds the result from an AppInfo whose ten constructor arguments are all null and an
        /// empty entry list; it reads no instance state.
        /// </summary>
        private AppMetaData Execute()
        {
            return new AppMetaData(
                new AppInfo(null, null, null, null, null, null, null, null, null, null),
                ImmutableArray<AppMetaDataEntry>.Empty);
        }

        private AppMetaData DelegateExecute()
        {
            // Catch order matters: cancellation and FunctionFatalError are rethrown as they are,
            // so only other exceptions get wrapped, and none is wrapped twice.
            try
            {
                return Execute();
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetDefaultAppMetaData has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetDefaultAppMetaData failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                LogError("GetDefaultAppMetaData finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        public GetDefaultAppMetaDataDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// With Autofac's default lifetime, each resolution of the delegate type runs this lambda
        /// again and builds a fresh instance from the dependencies resolved at that moment.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new GetDefaultAppMetaData(context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
