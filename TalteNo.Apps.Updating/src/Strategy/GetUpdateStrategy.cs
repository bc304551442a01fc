/*
 * Assembles an UpdateStrategy for an app update context from three injected steps: per-file
 * strategies for the given validation mode, directories to create, and entries to delete. Execute
 * calls the steps in that order, passes each the same cancellation token, and packs the three
 * arrays into one UpdateStrategy. DelegateExecute validates the context and runs Execute. It
 * routes six remote and authorization exception types to optional caller handlers, each of which
 * can supply a substitute result. Cancellations and FunctionFatalError are logged and rethrown,
 * and anything else is wrapped in FunctionFatalError. RegisterInContainer exposes DelegateExecute
 * as a GetUpdateStrategyDelegate.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Apps;
using TalteNo.Apps.Remote;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    public class GetUpdateStrategy
    {
        public GetDirsToCreateDelegate GetDirsToCreate { get; }

        public GetEntriesToDeleteDelegate GetEntriesToDelete { get; }

        public GetFilesUpdateStrategyDelegate GetFilesUpdateStrategy { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetUpdateStrategy(GetDirsToCreateDelegate getDirsToCreate, GetEntriesToDeleteDelegate getEntriesToDelete, GetFilesUpdateStrategyDelegate getFilesUpdateStrategy, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getDirsToCreate);
            Assert.IsNotNull(getEntriesToDelete);
            Assert.IsNotNull(getFilesUpdateStrategy);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetDirsToCreate = getDirsToCreate;
            GetEntriesToDelete = getEntriesToDelete;
            GetFilesUpdateStrategy = getFilesUpdateStrategy;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// File strategies are computed first, then directories, then deletions. If a step throws,
        /// the later steps are not run. The constructor takes the arrays in a different order:
        /// dirs, files, deletions.
        /// </summary>
        private UpdateStrategy Execute(UpdateAppContext context, AppValidationMode validationMode, CancellationToken cancellationToken)
        {
            ImmutableArray<FileUpdateStrategy> filesStrategy = GetFilesUpdateStrategy(context, validationMode, cancellationToken);

            ImmutableArray<AppPath> dirs = GetDirsToCreate(context, cancellationToken);

            ImmutableArray<AppPath> entriesToDelete = GetEntriesToDelete(context, cancellationToken);

            UpdateStrategy updateStrategy = new UpdateStrategy(dirs, filesStrategy, entriesToDelete);

            return updateStrategy;
        }

        /// <summary>
        /// Each of the six handler parameters may be null. A null handler lets its exception
        /// propagate unchanged. A handler returning null makes the method return
        /// default(UpdateStrategy), and any other returned object must be an UpdateStrategy.
        /// </summary>
        private UpdateStrategy DelegateExecute(UpdateAppContext context, AppValidationMode validationMode, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Only the context is validated; validationMode and cancellationToken pass straight
            // through to the steps.
            Arg.IsValid(context, nameof(context));

            try
            {
                return Execute(context, validationMode, cancellationToken);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // For example, a handler returning null yields default(UpdateStrategy), while one
                // returning an UpdateStrategy makes that object the result. A value of another
                // type throws at the cast inside this catch block.
                object result = onUnauthorizedAccess(e);

                if (result == null)
                {
                    return default(UpdateStrategy);
                }

                return (UpdateStrategy) result;
            }
            catch (AppRemoteNotFound e)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                object result = onAppRemoteNotFound(e);

                if (result == null)
                {
                    return default(UpdateStrategy);
                }

                return (UpdateStrategy) result;
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                object result = onAppRemoteVersionNotFound(e);

                if (result == null)
                {
                    return default(UpdateStrategy);
                }

                return (UpdateStrategy) result;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                object result = onInvalidAppPassword(e);

                if (result == null)
                {
                    return default(UpdateStrategy);
                }

                return (UpdateStrategy) result;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                object result = onInvalidAppAuthKey(e);

                if (result == null)
                {
                    return default(UpdateStrategy);
                }

                return (UpdateStrategy) result;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                object result = onExpiredAppAuthKey(e);

                if (result == null)
                {
                    return default(UpdateStrategy);
                }

                return (UpdateStrategy) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any of the three steps ends here. It is logged at info level
                // and rethrown unchanged.
                LogInfo("GetUpdateStrategy has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised by one of the injected steps is logged and rethrown
                // without wrapping it again.
                LogError("GetUpdateStrategy failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // This catch is last, so it only sees exceptions that none of the handlers above
                // took. They are logged with details and wrapped in FunctionFatalError.
                LogError("GetUpdateStrategy finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns DelegateExecute bound to this instance; the delegate keeps the instance and its
        /// injected delegates alive.
        /// </summary>
        public GetUpdateStrategyDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolution of GetUpdateStrategyDelegate through this factory builds a new
        /// GetUpdateStrategy from the three resolved step delegates and the logging delegates.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                (context) => new GetUpdateStrategy(
                    context.Resolve<GetDirsToCreateDelegate>(),
                    context.Resolve<GetEntriesToDeleteDelegate>(),
                    context.Resolve<GetFilesUpdateStrategyDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        #region Logging

        /// <summary>
        /// The logging helpers build a LogMessage with the given level and optional exception and
        /// pass it to the injected Log delegate.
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
