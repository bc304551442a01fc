/*
 * Turns an app-relative entry path into a full path. It converts the AppPath to a Path and
 * combines it with the app's own path through the injected CombinePath delegate. It is exposed as
 * a delegate through GetDelegate and RegisterInContainer. DelegateExecute checks both arguments,
 * then runs Execute with the usual logging and wrapping of failures.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppEntryFullPath
    {
        private Path Execute(App app, AppPath path)
        {
            // This code does not look at the file system: the result is whatever CombinePath
            // returns for app.Path followed by the entry path, whether or not the entry exists.
            return CombinePath(app.Path, new Path(path));
        }

        public CombinePathDelegate CombinePath { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppEntryFullPath(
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
        /// Unlike the sibling functions, this one has no UnauthorizedAccess handler. That exception
        /// falls through to the general clause below, where it is logged and wrapped in
        /// FunctionFatalError.
        /// </summary>
        private Path DelegateExecute(App app, AppPath path)
        {
            Arg.IsNotNull(app, nameof(app));
            // Both checks run before the try block, so their failures reach the caller without a
            // log entry or wrapping.
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(app, path);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppEntryFullPath has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppEntryFullPath failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppEntryFullPath finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppEntryFullPathDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The service registered is the lambda's return type, GetAppEntryFullPathDelegate,
            // which GetAppEntryInfo's registration resolves.
            builder.Register(context =>
            {
                var function = new GetAppEntryFullPath(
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
