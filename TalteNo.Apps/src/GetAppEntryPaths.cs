/*
 * Lists the relative paths of an app's entries by taking the Path of each item that the injected
 * GetAppEntriesInfo delegate returns. It follows the same shape as the other functions here. A
 * private Execute does the work, and a DelegateExecute wrapper checks the app and sorts
 * exceptions. RegisterInContainer registers the delegate from GetDelegate.
 */
using System;
using System.Linq;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppEntryPaths
    {
        private ImmutableArray<AppPath> Execute(App app)
        {
            // Select keeps the order and count of the info array, so three infos give three paths
            // in the same order. No duplicate check is made on the paths.
            return GetAppEntriesInfo(app)
                .Select(x => x.Path)
                .AsImmutable();
        }

        public GetAppEntriesInfoDelegate GetAppEntriesInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppEntryPaths(
            GetAppEntriesInfoDelegate getAppEntriesInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntriesInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntriesInfo = getAppEntriesInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The handler is not passed down to GetAppEntriesInfo, so an UnauthorizedAccess that
        /// escapes from it is handled here instead.
        /// </summary>
        private ImmutableArray<AppPath> DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // The handler's result replaces the whole path list: null maps to the array type's
                // default value, and anything else is cast to ImmutableArray<AppPath>.
                object returnValue = onUnauthorizedAccess(exception);
                if (returnValue == null)
                {
                    return default(ImmutableArray<AppPath>);
                }

                return (ImmutableArray<AppPath>) returnValue;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppEntryPaths has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppEntryPaths failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppEntryPaths finished with fatal error.", exception);
                // Any other exception is logged with its details and replaced by a
                // FunctionFatalError that carries it. Callers built the same way rethrow that
                // without wrapping it again.
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppEntryPathsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var function = new GetAppEntryPaths(
                    context.Resolve<GetAppEntriesInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        /// <summary>
        /// The log helpers share one shape: the message, a fixed level and an optional exception go
        /// into a LogMessage handed to Log.
        /// </summary>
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
