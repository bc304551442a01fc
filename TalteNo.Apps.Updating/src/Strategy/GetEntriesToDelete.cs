/*
 * Works out which of the app's entries should be deleted to match a remote target version: every
 * entry path of the app that the target version does not list. The work is done by injected
 * delegates, and the class is reached through the delegate from GetDelegate, which
 * RegisterInContainer exposes in an Autofac container. That wrapper checks the context, maps a
 * missing remote version to an optional caller handler, logs cancellation and failures, and turns
 * any other exception into FunctionFatalError.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Apps.Remote;
using TalteNo.Api.Models.Main;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    public class GetEntriesToDelete
    {
        /// <summary>
        /// Starts from the app's entry paths and removes each path the target version lists; e.g.
        /// app [a, b, c] against version [b, d] leaves [a, c], and d, having no match, is ignored
        /// by Remove. List.Remove drops only the first equal element, so a path listed twice for
        /// the app and once for the version keeps one copy.
        /// </summary>
        private ImmutableArray<AppPath> Execute(UpdateAppContext context, System.Threading.CancellationToken cancellationToken)
        {
            ImmutableArray<AppPath> versionEntryPaths = GetAppRemoteVersionEntryPaths.Invoke(context.AppRemote, context.TargetVersionId, cancellationToken, null);
            List<AppPath> entriesToDeletePaths = GetAppEntryPaths.Invoke(context.App, null).ToList();
            
            foreach (AppPath versionEntryPath in versionEntryPaths)
            {
                entriesToDeletePaths.Remove(versionEntryPath);
            }
            
            return entriesToDeletePaths.AsImmutable();
        }
        
        public GetAppRemoteVersionEntryPathsDelegate GetAppRemoteVersionEntryPaths { get; }
        public GetAppEntryPathsDelegate GetAppEntryPaths { get; }
        public LogDelegate Log{ get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetEntriesToDelete([NotNull] GetAppRemoteVersionEntryPathsDelegate getAppRemoteVersionEntryPaths, [NotNull] GetAppEntryPathsDelegate getAppEntryPaths, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteVersionEntryPaths);
            Assert.IsNotNull(getAppEntryPaths);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionEntryPaths = getAppRemoteVersionEntryPaths;
            GetAppEntryPaths = getAppEntryPaths;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private ImmutableArray<AppPath> DelegateExecute(UpdateAppContext context, System.Threading.CancellationToken cancellationToken, [CanBeNull] HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // The check stands before the try, so whatever it throws bypasses the handlers below
            // and is neither logged nor wrapped.
            Arg.IsValid(context, nameof(context));
            
            try
            {
                return Execute(context, cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }
                
                // A null from the handler yields the default array; any other result is cast, and
                // an exception from the handler or the cast escapes as is, because later catch
                // clauses don't cover code inside this one.
                object result = onAppRemoteVersionNotFound.Invoke(exception);
                
                if (result == null)
                {
                    return default(ImmutableArray<AppPath>);
                }
                
                return (ImmutableArray<AppPath>) result;
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("GetEntriesToDelete has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetEntriesToDelete failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                LogError("GetEntriesToDelete finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetEntriesToDeleteDelegate GetDelegate()
        {
            return DelegateExecute;
        }
        
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The lambda returns the delegate, so the container registers
            // GetEntriesToDeleteDelegate; under Autofac's default per-dependency lifetime each
            // resolve builds a new instance with freshly resolved dependencies.
            builder.Register(context => new GetEntriesToDelete(context.Resolve<GetAppRemoteVersionEntryPathsDelegate>(), context.Resolve<GetAppEntryPathsDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private void LogTrace(string message, System.Exception exception = null)
        {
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
