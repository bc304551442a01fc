/*
 * Fetches an app's remote action definitions through the API connection and turns the raw trigger,
 * condition and step records into immutable info objects, caching the result on the AppRemote.
 * Execute returns the cache when set; otherwise GetRawValue polls the API until it gets a
 * response, and the Parse helpers map each record by its type string. An unknown type string
 * throws UnpredictedCondition. Callers reach this through the delegate from GetDelegate, which
 * RegisterInContainer puts in an Autofac container. DelegateExecute wraps Execute, sends not-found
 * errors to an optional handler, logs cancellation and failures, and wraps unexpected exceptions
 * in FunctionFatalError.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Api;
using TalteNo.Api.Models;
using TalteNo.Core;
using TalteNo.Core.CSharp;


namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteActionsInfo
    {
        /// <summary>
        /// Any exception from the fetch or the parse helpers leaves the cache unset, so the next
        /// call for the same AppRemote fetches again.
        /// </summary>
        private ImmutableArray<AppRemoteActionInfo> Execute(AppRemote appRemote, CancellationToken cancellationToken)
        {
            // Nothing in this class clears the cache, so later server-side changes are not seen by
            // an AppRemote that already holds a value.
            if (appRemote.ActionsInfoCache != null)
            {
                return appRemote.ActionsInfoCache.Value;
            }

            var rawActions = GetRawValue(appRemote.Secret, cancellationToken);

            // Each raw action becomes one info object, with its triggers and steps mapped in their
            // original order. One bad trigger, condition or step aborts the whole array.
            var appActionInfo = rawActions.Actions.Select(rawAction => new AppRemoteActionInfo(
                id: new Text(rawAction.Ident),
                triggers: rawAction.Triggers.Select(ParseTriggerInfo).AsImmutable(),
                conditionLoopConfig: ParseConditionLoopConfig(rawAction.ConditionLoopConfig),
                condition: ParseConditionInfo(rawAction.Condition),
                steps: rawAction.Steps.Select(ParseStepInfo).AsImmutable()
            )).AsImmutable();

            // This line is reached only after every action has parsed, so the cache never holds a
            // partial result.
            appRemote.ActionsInfoCache = appActionInfo;

            return appActionInfo;
        }

        /// <summary>
        /// Only two trigger strings are recognized, and string == compares ordinally and
        /// case-sensitively, so "Post-Install" falls through to the throw. "post-install" maps to
        /// AppUpdated, not to an install-specific type.
        /// </summary>
        private AppRemoteActionTriggerInfo ParseTriggerInfo(AppActionTrigger rawTrigger)
        {
            if (rawTrigger.Type == "post-install")
            {
                return new AppRemoteActionTriggerInfo(AppRemoteActionTriggerType.AppUpdated);
            }

            if (rawTrigger.Type == "pre-uninstall")
            {
                return new AppRemoteActionTriggerInfo(AppRemoteActionTriggerType.AppUninstall);
            }

            throw new UnpredictedCondition("Unknown action trigger type: " + rawTrigger.Type);
        }

        /// <summary>
        /// A null config, meaning the action has no retry loop, yields null rather than an empty
        /// config; otherwise both dialog texts are copied into Text.
        /// </summary>
        private AppRemoteActionConditionLoopConfig? ParseConditionLoopConfig(
            AppActionConditionLoopConfig? rawConditionLoopConfig)
        {
            if (rawConditionLoopConfig == null)
            {
                return null;
            }

            return new AppRemoteActionConditionLoopConfig(
                retryDialogTitle: new Text(rawConditionLoopConfig.Value.RetryDialogTitle),
                retryDialogMessage: new Text(rawConditionLoopConfig.Value.RetryDialogMessage)
            );
        }

        /// <summary>
        /// Recursive: "and" and "or" parse each child through this same method, so trees nest to
        /// any depth. An unknown type at any level throws and aborts the whole action list.
        /// </summary>
        private AppRemoteActionConditionInfo ParseConditionInfo(AppActionCondition rawCondition)
        {
            if (rawCondition.Type == "and")
            {
                return new AppRemoteActionConditionInfo(
                    and: new AppRemoteActionAndConditionInfo(
                        rawCondition.Conditions.Select(ParseConditionInfo).ToList()));
            }

            if (rawCondition.Type == "or")
            {
                return new AppRemoteActionConditionInfo(
                    or: new AppRemoteActionOrConditionInfo(
                        rawCondition.Conditions.Select(ParseConditionInfo).ToList()));
            }

            if (rawCondition.Type == "file-not-exist")
            {
                return new AppRemoteActionConditionInfo(
                    fileDoesNotExist: new AppRemoteActionFileDoesNotExistConditionInfo(
                        filePathTemplate: new Text(rawCondition.FilePath)));
            }

            if (rawCondition.Type == "registry-key-value-exist")
            {
                return new AppRemoteActionConditionInfo(
                    registryKeyValueExists: new AppRemoteActionRegistryKeyValueExistsConditionInfo(
                        registryKeyPath: new Text(rawCondition.RegistryKeyPath),
                        registryKeyValueName: new Text(rawCondition.RegistryKeyValueName)));
            }

            if (rawCondition.Type == "registry-key-value-not-exist")
            {
                return new AppRemoteActionConditionInfo(
                    registryKeyValueDoesNotExist: new AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo(
                        registryKeyPath: new Text(rawCondition.RegistryKeyPath),
                        registryKeyValueName: new Text(rawCondition.RegistryKeyValueName)));
            }

            // int.Parse throws for non-integer or out-of-range data, e.g. "42" gives 42 but "4.2"
            // or "99999999999" throws. DelegateExecute then wraps that exception in
            // FunctionFatalError.
            if (rawCondition.Type == "registry-key-value-data-greater-than")
            {
                return new AppRemoteActionConditionInfo(
                    registryKeyValueDataIsGreaterThan: new AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo(
                        registryKeyPath: new Text(rawCondition.RegistryKeyPath),
                        registryKeyValueName: new Text(rawCondition.RegistryKeyValueName),
                        registryKeyValueDataAsNumber: int.Parse(rawCondition.RegistryKeyValueData)));
            }

            // Same parsing rules as the greater-than case, so the stored data must also be an
            // integer string.
            if (rawCondition.Type == "registry-key-value-data-less-than")
            {
                return new AppRemoteActionConditionInfo(
                    registryKeyValueDataIsLessThan: new AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo(
                        registryKeyPath: new Text(rawCondition.RegistryKeyPath),
                        registryKeyValueName: new Text(rawCondition.RegistryKeyValueName),
                        registryKeyValueDataAsNumber: int.Parse(rawCondition.RegistryKeyValueData)));
            }

            throw new UnpredictedCondition("Unknown action condition type: " + rawCondition.Type);
        }

        /// <summary>
        /// Each step type fills exactly one named argument of AppRemoteActionStepInfo; the other
        /// step kinds are left unset.
        /// </summary>
        private AppRemoteActionStepInfo ParseStepInfo(AppActionStep rawStep)
        {
            if (rawStep.Type == "execute-file")
            {
                var filePath = new Text(rawStep.FilePath);

                return new AppRemoteActionStepInfo(
                    executeFile: new AppRemoteActionExecuteFileStepInfo(
                        filePathTemplate: filePath,
                        fileProcessArgsTemplate: rawStep.FileProcessArgs.Select(x => new Text(x)).AsImmutable()));
            }

            // The URL list keeps its order in fileSources, alongside a single target path.
            if (rawStep.Type == "download-file")
            {
                var filePath = new Text(rawStep.FilePath);

                return new AppRemoteActionStepInfo(
                    downloadFile: new AppRemoteActionDownloadFileStepInfo(
                        fileSources: rawStep.FileUrls.Select(x => new Text(x)).AsImmutable(),
                        filePathTemplate: filePath));
            }

            // The registry key is stored as a base name plus separate path elements, each wrapped
            // in Text, rather than as one joined path.
            if (rawStep.Type == "remove-registry-key")
            {
                return new AppRemoteActionStepInfo(
                    removeRegistryKey: new AppRemoteActionRemoveRegistryKeyStepInfo(
                       registryKeyBaseName: new Text(rawStep.RegistryKeyBaseName),
                       registryKeyPathElements: rawStep.RegistryKeyPathElements
                           .Select(x => new Text(x)).AsImmutable()));
            }

            throw new UnpredictedCondition("Unknown action step type: " + rawStep.Type);
        }

        /// <summary>
        /// Blocks the calling thread until the API answers. Only connection failures are retried;
        /// response errors leave the loop through an exception.
        /// </summary>
        private AppActions GetRawValue(AppSecret secret, CancellationToken cancellationToken)
        {
            AppActions? response = null;

            // The loop ends only on a response, a response error or cancellation. Connection
            // failures retry a second apart with no attempt limit, so the cancellation token is
            // the only way to stop a server that stays unreachable.
            while (response == null)
            {
                // Checked at the top of every pass, so a cancellation that cuts the one-second
                // retry wait short is turned into OperationCanceledException here.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Each attempt has its own 15-second timeout, so with a server that never
                    // answers, each retry takes up to about 16 seconds.
                    response = ApiConnection.GetAppActions(
                        (string) secret,
                        new TalteNo.Core.Timeout(TimeSpan.FromSeconds(15)),
                        cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    /*
                     * Retry to get app actions from remote.
                     */
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException exception)
                {
                    // Response errors with any status other than 404 are rethrown.
                    if (exception.StatusCode == 404)
                    {
                        // A 404 becomes AppRemoteNotFound carrying the secret, which
                        // DelegateExecute can hand to the caller's handler.
                        throw new AppRemoteNotFound(secret);
                    }

                    throw;
                }
            }

            // Safe to unwrap because the loop exits only once response is non-null.
            return response.Value;
        }

        public IApiConnection ApiConnection { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All four dependencies are required; a null argument fails the assertion before any field
        /// is set.
        /// </summary>
        public GetAppRemoteActionsInfo(IApiConnection apiConnection, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(apiConnection);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ApiConnection = apiConnection;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The catch order matters. AppRemoteNotFound and FunctionFatalError are caught before the
        /// general Exception clause, so they are not wrapped a second time, and
        /// OperationCanceledException is rethrown unchanged after logging.
        /// </summary>
        private ImmutableArray<AppRemoteActionInfo> DelegateExecute(AppRemote appRemote, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));

            try
            {
                var result = Execute(
                    appRemote,
                    cancellationToken);

                return result;
            }
            catch (AppRemoteNotFound exception)
            {
                // With no handler, a missing remote reaches the caller as AppRemoteNotFound,
                // neither logged nor wrapped.
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                var handlerResult =
                    onAppRemoteNotFound(exception);

                // A null handler result gives the default value of the array type, not a parsed
                // list, so callers must tell the two apart.
                if (handlerResult == null)
                    return default(ImmutableArray<AppRemoteActionInfo>);

                // If the handler returns some other type, the cast throws InvalidCastException.
                // Because it is thrown inside a catch block, the later catch clauses do not wrap
                // it.
                return (ImmutableArray<AppRemoteActionInfo>)handlerResult;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"GetAppRemoteActionsInfo has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"GetAppRemoteActionsInfo failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                LogError($"GetAppRemoteActionsInfo finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance and its dependencies.
        /// </summary>
        public GetAppRemoteActionsInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Autofac's default for a lambda registration builds a new instance for each resolution.
        /// This is harmless here because the cache lives on AppRemote, not on this object.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetAppRemoteActionsInfoDelegate>(context =>
                new GetAppRemoteActionsInfo(
                    context.Resolve<IApiConnection>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// The log helpers wrap the message and optional exception in a LogMessage at a fixed level
        /// and pass it to the injected Log delegate.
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
