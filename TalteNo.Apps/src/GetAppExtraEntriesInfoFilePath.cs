/*
 * Gives the path of the app-extra-entries-info.json file directly under app.Path, built by
 * combining app.Path with that fixed name through CombinePath. This code reads nothing from disk.
 * It is wrapped, exposed and registered the same way as the other functions in this namespace.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppExtraEntriesInfoFilePath
    {
        private Path Execute(App app)
        {
            // The name is fixed and relative, so the result depends only on app.Path and
            // CombinePath. Two apps with the same Path get the same file path.
            return CombinePath(app.Path, new Path("app-extra-entries-info.json"));
        }

        public CombinePathDelegate CombinePath { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppExtraEntriesInfoFilePath(
            CombinePathDelegate combinePath,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(combinePath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CombinePath = combinePath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// There is no handler parameter: an UnauthorizedAccess thrown by a dependency is logged
        /// and wrapped like any other exception. An OperationCanceledException is logged at Info
        /// level and rethrown.
        /// </summary>
        private Path DelegateExecute(App app)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppExtraEntriesInfoFilePath has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from CombinePath is rethrown as is and logged with a
                // generic message, with no exception details attached.
                LogError("GetAppExtraEntriesInfoFilePath failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppExtraEntriesInfoFilePath finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppExtraEntriesInfoFilePathDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers the delegate produced by GetDelegate, so resolving
        /// GetAppExtraEntriesInfoFilePathDelegate builds an instance from the container's
        /// CombinePath and logging delegates.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var function = new GetAppExtraEntriesInfoFilePath(
                    context.Resolve<CombinePathDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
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
