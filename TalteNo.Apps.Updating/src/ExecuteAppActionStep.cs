/*
 * Dispatches one app-action step to the handler for its kind. Execute checks the step info's
 * DownloadFile, ExecuteFile and RemoveRegistryKey in that order, and the first one that is not
 * null picks the injected step delegate to call. A step with none of them set raises
 * NotSupportedException. DelegateExecute adds validation, optionally hands UnauthorizedAccess to a
 * caller-supplied handler, and otherwise logs and wraps failures as FunctionFatalError.
 * RegisterInContainer builds the instance from the three step delegates resolved from Autofac and
 * publishes only ExecuteAppActionStepDelegate.
 */
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Apps.Updating
{
    public class ExecuteAppActionStep
    {
        private void Execute(App app, Path appActionTempDirPath, AppRemoteActionStepInfo appActionStepInfo)
        {
            // Only the first non-null kind runs. If a step had both DownloadFile and ExecuteFile
            // set, only the download would happen.
            if (appActionStepInfo.DownloadFile != null)
            {
                AppRemoteActionDownloadFileStepInfo appActionDownloadFileStepInfo = appActionStepInfo.DownloadFile.Value;
                // The download delegate gets null as its fourth argument, so this dispatcher
                // passes no handler down to it.
                ExecuteAppActionDownloadFileStep(app, appActionTempDirPath, appActionDownloadFileStepInfo, null);
            }
            else if (appActionStepInfo.ExecuteFile != null)
            {
                AppRemoteActionExecuteFileStepInfo appActionExecuteFileStepInfo = appActionStepInfo.ExecuteFile.Value;
                ExecuteAppActionExecuteFileStep(app, appActionTempDirPath, appActionExecuteFileStepInfo);
            }
            else if (appActionStepInfo.RemoveRegistryKey != null)
            {
                AppRemoteActionRemoveRegistryKeyStepInfo appActionRemoveRegistryKeyStepInfo = appActionStepInfo.RemoveRegistryKey.Value;
                ExecuteAppActionRemoveRegistryKeyStep(app, appActionTempDirPath, appActionRemoveRegistryKeyStepInfo);
            }
            else
            {
                // A step with no recognised kind raises NotSupportedException, which
                // DelegateExecute logs and wraps in FunctionFatalError.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The three step delegates are injected so that the dispatcher holds no step logic itself.
        /// Each one must be non-null, as the constructor asserts.
        /// </summary>
        public ExecuteAppActionDownloadFileStepDelegate ExecuteAppActionDownloadFileStep { get; }

        public ExecuteAppActionExecuteFileStepDelegate ExecuteAppActionExecuteFileStep { get; }

        public ExecuteAppActionRemoveRegistryKeyStepDelegate ExecuteAppActionRemoveRegistryKeyStep { get; }
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public ExecuteAppActionStep(
            ExecuteAppActionDownloadFileStepDelegate executeAppActionDownloadFileStep,
            ExecuteAppActionExecuteFileStepDelegate executeAppActionExecuteFileStep,
            ExecuteAppActionRemoveRegistryKeyStepDelegate executeAppActionRemoveRegistryKeyStep,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(executeAppActionDownloadFileStep);
            Assert.IsNotNull(executeAppActionExecuteFileStep);
            Assert.IsNotNull(executeAppActionRemoveRegistryKeyStep);

            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ExecuteAppActionDownloadFileStep = executeAppActionDownloadFileStep;
            ExecuteAppActionExecuteFileStep = executeAppActionExecuteFileStep;
            ExecuteAppActionRemoveRegistryKeyStep = executeAppActionRemoveRegistryKeyStep;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Entry point behind ExecuteAppActionStepDelegate. onUnauthorizedAccess may be null, which
        /// means UnauthorizedAccess is not handled here.
        /// </summary>
        private object DelegateExecute(
            App app,
            Path appActionTempDirPath,
            AppRemoteActionStepInfo appActionStepInfo,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionTempDirPath, nameof(appActionTempDirPath));
            Arg.IsValid(appActionStepInfo, nameof(appActionStepInfo));

            try
            {
                Execute(app, appActionTempDirPath, appActionStepInfo);
                return null;
            }
            catch (UnauthorizedAccess unauthorizedAccess)
            {
                // Without a handler, the UnauthorizedAccess is rethrown unchanged. It is not
                // logged or wrapped, because the later catch clauses of this same try do not see
                // it.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    // With a handler, the exception is treated as handled. The step returns null
                    // just as on success, and the caller is told only through the handler.
                    onUnauthorizedAccess(unauthorizedAccess);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unwrapped, so callers can still tell it apart from
                // failure.
                LogInfo("ExecuteAppActionStep has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a step delegate is rethrown as is, avoiding a second
                // wrapping layer.
                LogError("ExecuteAppActionStep failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("ExecuteAppActionStep finished with fatal error.", exception);
                // Everything else, including NotSupportedException from Execute, becomes
                // FunctionFatalError after being logged with its cause.
                throw new FunctionFatalError(exception);
            }
        }

        public ExecuteAppActionStepDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The component is registered through its delegate. Resolving ExecuteAppActionStepDelegate
        /// requires the three step delegates and the three log delegates to be registered in the
        /// same container.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register((context) => new ExecuteAppActionStep(
                    context.Resolve<ExecuteAppActionDownloadFileStepDelegate>(),
                    context.Resolve<ExecuteAppActionExecuteFileStepDelegate>(),
                    context.Resolve<ExecuteAppActionRemoveRegistryKeyStepDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// These helpers send messages at a fixed severity through the injected Log delegate.
        /// LogInfo and LogError are the ones used above.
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
