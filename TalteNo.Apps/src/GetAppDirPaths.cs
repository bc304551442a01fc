/*
 * Lists the paths of an app's directory entries. It takes the entry info for the app, keeps only
 * items whose type is Directory, and collects their paths into an immutable array. The delegate
 * wrapper lets the caller turn an UnauthorizedAccess into a substitute result. It also logs
 * cancellation and wraps unexpected exceptions in FunctionFatalError.
 */
using System;
using System.Linq;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppDirPaths
    {
        /// <summary>
        /// Supplies every entry of the app; Execute filters this down to directories.
        /// </summary>
        public GetAppEntriesInfoDelegate GetAppEntriesInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppDirPaths(GetAppEntriesInfoDelegate getAppEntriesInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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
        /// The null check on app is outside the try, so it is not wrapped. A FunctionFatalError is
        /// rethrown as is, while any other unexpected exception is logged and wrapped in a new
        /// FunctionFatalError.
        /// </summary>
        private TalteNo.Core.CSharp.ImmutableArray<AppPath> DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the access exception reaches the caller unchanged.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    // A null handler result becomes default(ImmutableArray<AppPath>). Any other
                    // object must be an ImmutableArray<AppPath> to survive the cast.
                    var result = onUnauthorizedAccess(e);
                    if (result == null)
                    {
                        return default(TalteNo.Core.CSharp.ImmutableArray<AppPath>);
                    }
                    return (TalteNo.Core.CSharp.ImmutableArray<AppPath>)result;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppDirPaths has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Any other function failures
            {
                LogError("GetAppDirPaths failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppDirPaths finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppDirPathsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for GetAppDirPathsDelegate that resolves GetAppEntriesInfoDelegate,
        /// so consumers depend only on the delegate type.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new GetAppDirPaths(
                context.Resolve<GetAppEntriesInfoDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Where and Select keep the entry order. Example: entries [dir a, file b, dir c] give [a,
        /// c].
        /// </summary>
        private TalteNo.Core.CSharp.ImmutableArray<AppPath> Execute(App app)
        {
            return GetAppEntriesInfo(app).Where(x => x.Type == AppEntryType.Directory).Select(x => x.Path).AsImmutable();
        }

        #region Log helpers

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

        #endregion
    }
}
