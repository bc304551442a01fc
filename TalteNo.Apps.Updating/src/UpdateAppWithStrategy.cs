/*
 * Applies a prepared update strategy to an app and then records the strategy's target version as
 * the installed one. The delegate returned by GetDelegate runs DelegateExecute, which validates
 * and traces its arguments, opens a log region and calls Execute. Execute runs four injected
 * delegates in a fixed order. UnauthorizedAccess, UpdateAppFailure, OutOfFreeDiskSpace and
 * AppRemoteVersionNotFound go to their handler when one is given and are rethrown otherwise;
 * cancellation passes through and anything else becomes FunctionFatalError.
 */
using Autofac;
using System;
using System.Threading;
using TalteNo.Api;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Description of <see cref="UpdateAppWithStrategyDelegate"/> delegate.
    /// </summary>
    public class UpdateAppWithStrategy
    {
        /// <summary>
        /// Files are updated first, then the directories listed in the strategy are created for the
        /// target version id, then redundant entries are deleted. The installed version id is set
        /// only after all three return, so if any step throws, SetAppInstalledVersionId is not
        /// called. Only UpdateAppFiles receives reportProgress and cancellationToken, so nothing
        /// here observes cancellation during the later steps.
        /// </summary>
        private void Execute(UpdateAppContext context, UpdateStrategy strategy, ReportProgressDelegate<UpdateAppProgress> reportProgress, CancellationToken cancellationToken)
        {

            // The null arguments leave every handler of these inner calls unset, and any exception
            // they throw propagates to DelegateExecute's catch blocks.
            UpdateAppFiles(context, strategy.FileStrategies, reportProgress, cancellationToken, null, null, null, null);
            CreateAppDirs(context.App, context.TargetVersionId, strategy.DirsToCreate, null);
            DeleteRedundantAppEntries(context.App, strategy.EntriesToDelete, null);

            SetAppInstalledVersionId(context.App, context.TargetVersionId, null);
        }

        /// <summary>
        /// These are injected steps that the constructor requires to be non-null. Execute calls
        /// them in the order they are listed here.
        /// </summary>
        public UpdateAppFilesDelegate UpdateAppFiles { get; }
        public CreateAppDirsDelegate CreateAppDirs { get; }
        public DeleteRedundantAppEntriesDelegate DeleteRedundantAppEntries { get; }
        public SetAppInstalledVersionIdDelegate SetAppInstalledVersionId { get; }

        public LogDelegate Log { get; }

        /// <summary>
        /// BeginLogRegion(true) is called before Execute. EndLogRegion(true) is called on the
        /// success path and in each catch block.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public UpdateAppWithStrategy(UpdateAppFilesDelegate updateAppFiles, CreateAppDirsDelegate createAppDirs, DeleteRedundantAppEntriesDelegate deleteRedundantAppEntries, SetAppInstalledVersionIdDelegate setAppInstalledVersionId, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {   
            Assert.IsNotNull(updateAppFiles);
            Assert.IsNotNull(createAppDirs);
            Assert.IsNotNull(deleteRedundantAppEntries);
            Assert.IsNotNull(setAppInstalledVersionId);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            UpdateAppFiles = updateAppFiles;
            CreateAppDirs = createAppDirs;
            DeleteRedundantAppEntries = deleteRedundantAppEntries;
            SetAppInstalledVersionId = setAppInstalledVersionId;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Implements UpdateAppWithStrategyDelegate. It returns null on every path that does not
        /// throw, whether the update succeeded or a handler took the failure.
        /// </summary>
        private object DelegateExecute(UpdateAppContext context, UpdateStrategy strategy, ReportProgressDelegate<UpdateAppProgress> reportProgress, CancellationToken cancellationToken, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<UpdateAppFailure> onUpdateAppFailure, HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // Context and strategy are checked with Arg.IsValid before use, because Execute reads
            // context.App, context.TargetVersionId and three strategy members.
            Arg.IsValid(context, nameof(context));
            Arg.IsValid(strategy, nameof(strategy));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            LogInfo("Executing UpdateAppWithStrategy...");
            // Context and strategy appear in the trace through their string conversion.
            LogTrace(nameof(context) + " = " + context);

            LogTrace(nameof(strategy) + " = " + strategy);

            LogTrace(nameof(reportProgress) + " = " + reportProgress);
            LogTrace(nameof(cancellationToken) + " = " + cancellationToken);

            try
            {
                // The EndLogRegion call below runs only when Execute returns, so each catch block
                // closes the region itself.
                BeginLogRegion(true);
                Execute(context, strategy, reportProgress, cancellationToken);
                EndLogRegion(true);
                
                LogInfo("UpdateAppWithStrategy finished: success.");

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppWithStrategy finished: UnauthorizedAccess.");

                // With no handler, the exception is rethrown unchanged. With one, the handler
                // receives the exception and the call returns null; the same applies to the three
                // catch blocks that follow.
                if(onUnauthorizedAccess == null)
                    {
                        throw;
                    }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (UpdateAppFailure e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppWithStrategy finished: UpdateAppFailure.");

                if(onUpdateAppFailure == null)
                    {
                        throw;
                    }

                onUpdateAppFailure(e);

                return null;
            }
            catch (OutOfFreeDiskSpace e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppWithStrategy finished: OutOfFreeDiskSpace.");

                if(onOutOfFreeDiskSpace == null)
                    {
                        throw;
                    }

                onOutOfFreeDiskSpace(e);

                return null;
            }
            catch (AppRemoteVersionNotFound e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppWithStrategy finished: AppRemoteVersionNotFound.");

                if(onAppRemoteVersionNotFound == null)
                    {
                        throw;
                    }

                onAppRemoteVersionNotFound(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as it is. Its catch must come before the final
                // Exception block, or the cancellation would be wrapped.
                EndLogRegion(true);

                LogInfo("UpdateAppWithStrategy has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from an inner step is rethrown without being wrapped a
                // second time.
                EndLogRegion(true);

                LogError("UpdateAppWithStrategy failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and wrapped in
                // FunctionFatalError.
                EndLogRegion(true);

                LogError("UpdateAppWithStrategy finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }
        
        /// <summary>
        /// Binds DelegateExecute to this instance. This delegate is what callers and the container
        /// use.
        /// </summary>
        public UpdateAppWithStrategyDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers the delegate type, not the class, with Autofac. The seven dependencies are
        /// resolved from the container each time the delegate is built.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                context =>
                    new UpdateAppWithStrategy(
                            context.Resolve<UpdateAppFilesDelegate>(),
                            context.Resolve<CreateAppDirsDelegate>(),
                            context.Resolve<DeleteRedundantAppEntriesDelegate>(),
                            context.Resolve<SetAppInstalledVersionIdDelegate>(),
                            context.Resolve<LogDelegate>(),
                            context.Resolve<BeginLogRegionDelegate>(),
                            context.Resolve<EndLogRegionDelegate>())
                        .GetDelegate());
        }

        /// <summary>
        /// These level-specific wrappers build a LogMessage and hand it to the injected Log
        /// delegate.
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

    /// <summary>
    /// Represents a function that outputs expected result "success" or following failures: UnauthorizedAccess, UpdateAppFailure, OutOfFreeDiskSpace, AppRemoteVersionNotFound. 
    /// </summary>
    /// <param name="context">A context containing all mandatory information required to update an app.</param>
    /// <param name="strategy">A strategy containing a list of operations required to process during the update.</param>
    /// <param name="reportProgress">A progress report delegate.</param>
    /// <param name="cancellationToken">A cancellation token used to cancel the function in progress.</param>
    /// <param name="onUnauthorizedAccess">A handler for UnauthorizedAccess exception.</param>
    /// <param name="onUpdateAppFailure">A handler for UpdateAppFailure exception.</param>
    /// <param name="onOutOfFreeDiskSpace">A handler for OutOfFreeDiskSpace exception.</param>
    /// <param name="onAppRemoteVersionNotFound">A handler for AppRemoteVersionNotFound exception.</param>
    public delegate object UpdateAppWithStrategyDelegate(UpdateAppContext context, UpdateStrategy strategy, ReportProgressDelegate<UpdateAppProgress> reportProgress, CancellationToken cancellationToken, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<UpdateAppFailure> onUpdateAppFailure, HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound);
}
