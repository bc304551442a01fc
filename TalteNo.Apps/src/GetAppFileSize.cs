/*
 * Returns the byte size of one app file and offers that as a GetAppFileSizeDelegate registered
 * with Autofac. Execute looks up the entry info for the app path, throws NotExistingAppFile when
 * there is none, resolves the full path and asks the injected size provider. DelegateExecute
 * validates its arguments and lets optional handlers turn UnauthorizedAccess or NotExistingAppFile
 * into a returned size. It logs and rethrows cancellation and FunctionFatalError, and wraps any
 * other exception in FunctionFatalError. The existence check comes before the path is resolved, so
 * a missing entry is reported as NotExistingAppFile rather than as an error from the size
 * provider.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Gets an app file size.
    /// </summary>
    public class GetAppFileSize
    {
        /// <summary>
        /// Gets full path of an app entry.
        /// </summary>
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }
        
        /// <summary>
        /// Gets app entry info provider.
        /// </summary>
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }

        /// <summary>
        /// Gets file size provider.
        /// </summary>
        public GetFileSizeDelegate GetFileSize { get; }

        /// <summary>
        /// Gets a logging function.
        /// </summary>
        public LogDelegate Log { get; }

        /// <summary>
        /// Gets an opening log region function.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        /// <summary>
        /// Gets an closing log region function.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All six collaborators are checked with Assert.IsNotNull before being stored, and they
        /// are then shared by every call made through the delegate from GetDelegate.
        /// </summary>
        public GetAppFileSize([NotNull] GetAppEntryFullPathDelegate getAppEntryFullPath, [NotNull] GetAppEntryInfoDelegate getAppEntryInfo, [NotNull] GetFileSizeDelegate getFileSize, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getFileSize);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryFullPath = getAppEntryFullPath;
            GetAppEntryInfo = getAppEntryInfo;
            GetFileSize = getFileSize;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private BytesCount Execute(App app, AppPath path)
        {
            AppEntryInfo? appEntryInfo = GetAppEntryInfo(app, path);

            // A null info means nothing exists at path. Any non-null info, whatever its Type, goes
            // on to the size lookup.
            if (appEntryInfo == null)
            {
                throw new NotExistingAppFile(app, path);
            }

            // The size provider works on a full Path, so the app-relative AppPath is resolved
            // first.
            Path fullPath = GetAppEntryFullPath(app, path);

            // Any error the provider reports through the callback is thrown as
            // UnpredictedException, so it leaves Execute as an exception instead of as a size.
            return GetFileSize(fullPath, null, e => throw new UnpredictedException(e));
        }
        
        /// <summary>
        /// Each handler receives its caught exception and returns the object to use as the result.
        /// A handler left null makes that exception rethrow unchanged.
        /// </summary>
        [NotNull]
        private BytesCount DelegateExecute(App app, AppPath path,
            [CanBeNull] HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            [CanBeNull] HandleExceptionAndReturnDelegate<NotExistingAppFile> onNotExistingAppFile)
        {
            // Both checks run before the try, so argument failures reach the caller without being
            // logged or wrapped.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                BytesCount result = Execute(app, path);

                return result;
            }
            catch (UnauthorizedAccess ex)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                object handlerResult = onUnauthorizedAccess(ex);
                // Null from the handler gives default(BytesCount); any other value is cast, so the
                // handler must return a BytesCount.
                return handlerResult == null ? default(BytesCount) : (BytesCount) handlerResult;
            }
            catch (NotExistingAppFile ex)
            {
                // Follows the same pattern with the second handler and the same null and cast
                // rule. Only one of the two handlers can run per call, because a try raises one
                // exception.
                if (onNotExistingAppFile == null)
                {
                    throw;
                }

                object handlerResult = onNotExistingAppFile(ex);
                return handlerResult == null ? default(BytesCount) : (BytesCount) handlerResult;
            }
            catch (OperationCanceledException)
            {
                // Logged at Info and rethrown unchanged, so cancellation stays visible to the
                // caller.
                LogInfo($"{nameof(GetAppFileSize)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Returned by onUnauthorizedAccess or onNotExistingAppFile. 
            {
                // A collaborator failure that is already a FunctionFatalError is logged and
                // rethrown without a second wrap.
                LogError($"{nameof(GetAppFileSize)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetAppFileSize)} finished with fatal error.", ex);
                // The original exception is logged and passed to the new FunctionFatalError.
                throw new FunctionFatalError(ex);
            }
        }

        public GetAppFileSizeDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolve of GetAppFileSizeDelegate builds a new instance from the six resolved
        /// delegates and returns its bound DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var sample = new GetAppFileSize(
                    context.Resolve<GetAppEntryFullPathDelegate>(),
                    context.Resolve<GetAppEntryInfoDelegate>(),
                    context.Resolve<GetFileSizeDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return sample.GetDelegate();
            });
        }

        /// <summary>
        /// The helpers differ only in the LogMessageType sent to Log with the message and optional
        /// exception.
        /// </summary>
        private void LogTrace(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
