/*
 * Returns the file entries of one remote app version and memoises them per version in the
 * AppRemote's VersionFilesInfoCache. On a cache miss it asks the injected entries delegate for
 * every entry of the version and keeps only those whose FileInfo has a value. Callers reach this
 * code through the delegate from GetDelegate, which Autofac registers. That delegate validates the
 * arguments, runs the lookup and sorts failures: a not-found error goes to the optional handler,
 * cancellation and FunctionFatalError are logged and rethrown, and any other exception is logged
 * and wrapped in FunctionFatalError.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using System.Linq;
    using System.Threading;
    using TalteNo.Core.CSharp;

    public class GetAppRemoteVersionFilesInfo
    {
        public GetAppRemoteVersionEntriesInfoDelegate GetAppRemoteVersionEntriesInfo { get;  }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppRemoteVersionFilesInfo(
            GetAppRemoteVersionEntriesInfoDelegate getAppRemoteVersionEntriesInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteVersionEntriesInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionEntriesInfo = getAppRemoteVersionEntriesInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private ImmutableArray<AppRemoteVersionFileInfo> Execute(AppRemote appRemote, AppVersionId versionId,
            CancellationToken cancellationToken)
        {
            var cache = appRemote.VersionFilesInfoCache;

            // The cache lives on the AppRemote, not on this object, so a hit skips the remote
            // query even across new instances. Only a completed result is stored: if the entries
            // delegate throws, the code never reaches the assignment and the next call queries
            // again.
            if (cache.ContainsKey(versionId))
            {
                return cache[versionId];
            }

            // The cancellation token goes straight to the entries delegate, and the last argument
            // is passed as null. Entries without a FileInfo are dropped, so a version with none
            // yields an empty array, which is cached like any other result.
            var filesInfo =
                (from entryInfo in GetAppRemoteVersionEntriesInfo(appRemote, versionId, cancellationToken, null)
                 where entryInfo.FileInfo.HasValue
                 select entryInfo.FileInfo.Value).AsImmutable();

            cache[versionId] = filesInfo;

            return filesInfo;
        }

        private ImmutableArray<AppRemoteVersionFileInfo> DelegateExecute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // These checks run before the try, so their exceptions reach the caller without being
            // logged or wrapped.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                return Execute(appRemote, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound ex)
            {
                // With no handler, a bare throw rethrows the not-found error unchanged, keeping
                // its stack trace.
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                var result = onAppRemoteVersionNotFound(ex);

                // A null from the handler becomes the default value of the array type instead of a
                // cast.
                if (result == null)
                {
                    return default(ImmutableArray<AppRemoteVersionFileInfo>);
                }

                // An exception thrown here, such as a failed cast when the handler returns another
                // type, is not caught by the sibling catch clauses below and propagates as is.
                return (ImmutableArray<AppRemoteVersionFileInfo>) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(GetAppRemoteVersionFilesInfo)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(GetAppRemoteVersionFilesInfo)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetAppRemoteVersionFilesInfo)} finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        public GetAppRemoteVersionFilesInfoDelegate GetDelegate()
        {
            // Converts the private method to the public delegate type, bound to this instance and
            // its injected dependencies.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Autofac's Register defaults to a new instance per resolution, so each resolved
            // delegate has its own object, while results are still shared through the AppRemote
            // cache.
            builder.Register<GetAppRemoteVersionFilesInfoDelegate>(context =>
                new GetAppRemoteVersionFilesInfo(
                    context.Resolve<GetAppRemoteVersionEntriesInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        #region Logger

        /// <summary>
        /// Each helper builds a LogMessage with a fixed level and an optional exception and hands
        /// it to the injected Log delegate.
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

        #endregion
    }
}
