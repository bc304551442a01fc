/*
 * Asks the remote for every directory path of the context's target version and keeps the ones the
 * local app lacks as a directory, returning them as an immutable array. Execute does the work
 * through injected delegates. DelegateExecute wraps it to log and classify failures. GetDelegate
 * exposes that wrapper as a GetDirsToCreateDelegate, which RegisterInContainer adds to an Autofac
 * container.
 */
using System.Linq;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Apps.Remote;
using TalteNo.Api.Models.Main;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    /// <summary>
    /// Lists the directories of the target version on the server that the app does not already
    /// hold as registered directories.
    /// </summary>
    public class GetDirsToCreate
    {
        /// <summary>
        /// A path is kept when GetAppEntryInfo returns null for it or reports a type other than
        /// Directory, so an unregistered path and a path registered as a file both come back.
        /// </summary>
        private ImmutableArray<AppPath> Execute(UpdateAppContext context, System.Threading.CancellationToken cancellationToken)
        {
            // Passing null as the handler lets AppRemoteVersionNotFound reach DelegateExecute,
            // where the caller's handler decides what happens.
            return GetAppRemoteVersionDirPaths.Invoke(context.AppRemote, context.TargetVersionId, cancellationToken, null)
                .Where(x => GetAppEntryInfo(context.App, x)?.Type != AppEntryType.Directory).AsImmutable();
        }
        
        /// <summary>
        /// The constructor sets these once, and they are read-only afterwards.
        /// </summary>
        public GetAppRemoteVersionDirPathsDelegate GetAppRemoteVersionDirPaths { get; }
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }
        public LogDelegate Log{ get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetDirsToCreate([NotNull] GetAppRemoteVersionDirPathsDelegate getAppRemoteVersionDirPaths, [NotNull] GetAppEntryInfoDelegate getAppEntryInfo, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            // The NotNull attributes only guide static analysis; these calls check the arguments
            // at runtime when the object is built.
            Assert.IsNotNull(getAppRemoteVersionDirPaths);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionDirPaths = getAppRemoteVersionDirPaths;
            GetAppEntryInfo = getAppEntryInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Public entry point via GetDelegate. If the caller gives no handler, a missing target
        /// version is rethrown.
        /// </summary>
        private ImmutableArray<AppPath> DelegateExecute(UpdateAppContext context, System.Threading.CancellationToken cancellationToken, [CanBeNull] HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // Validation runs outside the try, so a failure here is neither logged nor wrapped in
            // FunctionFatalError.
            Arg.IsValid(context, nameof(context));
            
            try
            {
                // Catch order matters: each exception goes to the first matching clause, so the
                // specific cases must come before the final System.Exception clause.
                return Execute(context, cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
                
                // A handler that returns null yields default(ImmutableArray<AppPath>). Any other
                // result must be an ImmutableArray<AppPath>, or the cast fails. That failure
                // escapes unlogged, because exceptions thrown inside a catch block bypass the
                // later catches.
                object result = onAppRemoteVersionNotFound.Invoke(exception);
                
                if (result == null)
                {
                    return default(ImmutableArray<AppPath>);
                }
                
                return (ImmutableArray<AppPath>) result;
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation is logged as informational rather than as an error. It passes
                // through unwrapped, so callers still see OperationCanceledException.
                LogInfo("GetDirsToCreate has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures already wrapped by other functions are logged and rethrown as they are,
                // which avoids wrapping a FunctionFatalError inside another one.
                LogError("GetDirsToCreate failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                LogError("GetDirsToCreate finished with fatal error.", exception);
                // Any other exception is logged with its details and reaches the caller as a
                // FunctionFatalError built from it.
                throw new FunctionFatalError(exception);
            }
        }

        public GetDirsToCreateDelegate GetDelegate()
        {
            // The method group binds to this instance, so the returned delegate keeps the object
            // and its injected delegates alive.
            return DelegateExecute;
        }
        
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Only the delegate is registered, so consumers resolve GetDirsToCreateDelegate. With
            // Autofac's default lifetime, each resolve builds a new instance from the container's
            // delegates.
            builder.Register(context => new GetDirsToCreate(context.Resolve<GetAppRemoteVersionDirPathsDelegate>(), context.Resolve<GetAppEntryInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private void LogTrace(string message, System.Exception exception = null)
        {
            // Each log helper packs the message, its level and an optional exception into a
            // LogMessage for the injected Log delegate.
            Log.Invoke(new LogMessage(message, LogMessageType.Trace, exception));
        }
        
        private void LogInfo(string message, System.Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Info, exception));
        }
        
        private void LogWarning(string message, System.Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
