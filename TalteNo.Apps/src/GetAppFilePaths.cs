/*
 * Collects the paths of an app's file entries and offers that as a GetAppFilePathsDelegate
 * registered with Autofac. Execute asks the injected entries provider for every entry of the app
 * and keeps the paths whose Type is File. DelegateExecute is the method behind the delegate. It
 * validates the app, lets an optional handler turn UnauthorizedAccess into a result, logs and
 * rethrows cancellation and FunctionFatalError, and wraps any other exception in
 * FunctionFatalError. The collaborators are set once in the constructor and shared by every call
 * through the delegate.
 */
using System;
using System.Collections.Generic;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Returns paths of all application existing files.
    /// </summary>
    public class GetAppFilePaths
    {
        /// <summary>
        /// Gets app entry info provider.
        /// </summary>
        public GetAppEntriesInfoDelegate GetAppEntriesInfo  { get; }

        /// <summary>
        /// Gets a logging function.
        /// </summary>
        public LogDelegate Log {  get; }

        /// <summary>
        /// Gets an opening log region function.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion {  get; }

        /// <summary>
        /// Gets an closing log region function.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion {  get; }

        public GetAppFilePaths([NotNull] GetAppEntriesInfoDelegate getAppEntriesInfo, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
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
        /// Output order follows the provider. Entries typed File, another type, then File give an
        /// array holding the first and third paths, and an app with no entries gives an empty
        /// array.
        /// </summary>
        private ImmutableArray<AppPath> Execute(App app)
        {
            ImmutableArray<AppEntryInfo> appEntriesInfo = GetAppEntriesInfo(app);

            var appFileDataPaths = new List<AppPath>();

            foreach (var appEntryInfo in appEntriesInfo)
            {
                if (appEntryInfo.Type == AppEntryType.File)
                {
                    appFileDataPaths.Add(appEntryInfo.Path);
                }
            }

            return appFileDataPaths.AsImmutable();
        }

        /// <summary>
        /// Returns paths of all application existing files.
        /// </summary>
        [NotNull]
        private ImmutableArray<AppPath> DelegateExecute([NotNull] App app,
            [CanBeNull] HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Runs before the try, so a failed argument check is neither caught nor wrapped in
            // FunctionFatalError below.
            Arg.IsNotNull(app, nameof(app));
            
            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess ex)
            {
                // With no handler the original exception is rethrown. A throw inside a catch is
                // not seen by the sibling catch clauses, so it is not logged or wrapped.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                object handlerResult = onUnauthorizedAccess(ex);
                // A null handler result gives default(ImmutableArray<AppPath>); anything else is
                // cast, so the handler has to return that array type.
                return handlerResult == null ? default(ImmutableArray<AppPath>) : (ImmutableArray<AppPath>) handlerResult;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info and rethrown unchanged, so callers can still
                // catch OperationCanceledException.
                LogInfo($"{nameof(GetAppFilePaths)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Returned by onUnauthorizedAccess.
            {
                // A FunctionFatalError raised by a collaborator is logged and rethrown as it is,
                // so it is not wrapped a second time.
                LogError($"{nameof(GetAppFilePaths)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the original exception attached and then
                // wrapped, which gives callers one failure type for unexpected errors.
                LogError($"{nameof(GetAppFilePaths)} finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        public GetAppFilePathsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Autofac calls this factory on each resolve, and the registered service is the returned
        /// delegate, so consumers depend on GetAppFilePathsDelegate rather than on this class.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var sample = new GetAppFilePaths(
                    context.Resolve<GetAppEntriesInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return sample.GetDelegate();
            });
        }

        /// <summary>
        /// The helpers differ only in the LogMessageType they pass to Log along with the message
        /// and optional exception.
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
