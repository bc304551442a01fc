/*
 * Builds the list of update strategies for every file the remote application lists at the target
 * version. Execute asks the remote side for the file paths, then calls the injected per-file
 * strategy delegate for each path in turn. It keeps only non-null results, so files needing no
 * update drop out of the list. DelegateExecute adds the same exception-handler and logging wrapper
 * as the per-file class, and RegisterInContainer exposes it to Autofac as a
 * GetFilesUpdateStrategyDelegate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Apps.Remote;

namespace TalteNo.Apps.Updating.Strategy
{
    public class GetFilesUpdateStrategy
    {
        /// <summary>
        /// The result keeps the order of the remote path list; an empty path list yields an empty
        /// array.
        /// </summary>
        private ImmutableArray<FileUpdateStrategy> Execute(UpdateAppContext context, AppValidationMode validationMode,
            CancellationToken cancellationToken)
        {
            var appRemoteVersionFilePaths = GetAppRemoteVersionFilePaths(
                context.AppRemote,
                context.TargetVersionId,
                cancellationToken);

            var result = new List<FileUpdateStrategy>();

            foreach (var appRemoteVersionFilePath in appRemoteVersionFilePaths)
            {
                // Checked between files so a long list stops promptly; the exception is logged and
                // rethrown by DelegateExecute.
                cancellationToken.ThrowIfCancellationRequested();

                // Each file is decided independently, but an exception for any one file ends the
                // loop and no partial list is returned.
                var fileUpdateStrategy = GetFileUpdateStrategy(
                    context,
                    validationMode,
                    appRemoteVersionFilePath,
                    cancellationToken
                );

                // Null means the file needs no update, so it is left out rather than stored as an
                // entry.
                if (fileUpdateStrategy != null)
                {
                    result.Add(fileUpdateStrategy.Value);
                }
            }

            // The list is turned into an immutable array so callers cannot change the computed
            // plan.
            return result.AsImmutable();
        }

        /// <summary>
        /// Returns delegate for non static version of <see cref="GetFilesUpdateStrategy"/> class.
        /// Delegate invokes <see cref="GetFilesUpdateStrategy.Execute"/> method in try catch block.
        /// It's also logs <see cref="FunctionFatalError"/> exception.
        /// </summary>
        /// <exception cref="FunctionFatalError">On fatal error.</exception>
        private ImmutableArray<FileUpdateStrategy> DelegateExecute(UpdateAppContext context,
            AppValidationMode validationMode,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Only context is validated here; each path is checked inside the per-file delegate.
            Arg.IsValid(context, nameof(context));

            try
            {
                return Execute(context,validationMode, cancellationToken);
            }
            catch (UnauthorizedAccess e)
            {
                // Same pattern for each handled exception: with no handler it propagates, a null
                // handler result gives the default value of the array type rather than an array
                // built by Execute, and any other result is cast.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                var result = onUnauthorizedAccess(e);

                if (result == null)
                {
                    return default(ImmutableArray<FileUpdateStrategy>);
                }

                return (ImmutableArray<FileUpdateStrategy>)result;
            }
            catch (AppRemoteNotFound e)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                var result = onAppRemoteNotFound(e);

                if (result == null)
                {
                    return default(ImmutableArray<FileUpdateStrategy>);
                }

                return (ImmutableArray<FileUpdateStrategy>)result;
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                var result = onAppRemoteVersionNotFound(e);

                if (result == null)
                {
                    return default(ImmutableArray<FileUpdateStrategy>);
                }

                return (ImmutableArray<FileUpdateStrategy>)result;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                var result = onInvalidAppPassword(e);

                if (result == null)
                {
                    return default(ImmutableArray<FileUpdateStrategy>);
                }

                return (ImmutableArray<FileUpdateStrategy>)result;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                var result = onInvalidAppAuthKey(e);

                if (result == null)
                {
                    return default(ImmutableArray<FileUpdateStrategy>);
                }

                return (ImmutableArray<FileUpdateStrategy>)result;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                var result = onExpiredAppAuthKey(e);

                if (result == null)
                {
                    return default(ImmutableArray<FileUpdateStrategy>);
                }

                return (ImmutableArray<FileUpdateStrategy>)result;
            }
            catch (OperationCanceledException)
            {
                // Logged and rethrown unchanged; this clause must stay above the general Exception
                // clause so cancellation is not wrapped as fatal.
                LogInfo("GetFilesUpdateStrategy has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from the per-file delegate lands here, so it is logged at
                // this level too but wrapped only once.
                LogError("GetFilesUpdateStrategy failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Other exceptions are logged with details and wrapped, leaving FunctionFatalError
                // as the only other failure callers see.
                LogError("GetFilesUpdateStrategy finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Returns non static version of <see cref="GetFilesUpdateStrategy"/> class as <see cref="GetFilesUpdateStrategyDelegate"/> delegate.
        /// In this case returned delegate is equivalent to <see cref="DelegateExecute"/> method.
        /// </summary>
        public GetFilesUpdateStrategyDelegate GetDelegate()
        {
            // Binds the delegate to this instance and its injected dependencies.
            return DelegateExecute;
        }

        /// <summary>
        /// Get-only dependencies are checked non-null in the constructor.
        /// </summary>
        public GetAppRemoteVersionFilePathsDelegate GetAppRemoteVersionFilePaths { get; }
        public GetFileUpdateStrategyDelegate GetFileUpdateStrategy { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Constructor registers dependencies used by class.
        /// </summary>
        public GetFilesUpdateStrategy(
            GetAppRemoteVersionFilePathsDelegate getAppRemoteVersionFilePaths,
            GetFileUpdateStrategyDelegate getFileUpdateStrategy,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteVersionFilePaths);
            Assert.IsNotNull(getFileUpdateStrategy);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionFilePaths = getAppRemoteVersionFilePaths;
            GetFileUpdateStrategy = getFileUpdateStrategy;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public static void RegisterInContainer (ContainerBuilder builder)
        {
            // The lambda's return type decides the service, so the container serves
            // GetFilesUpdateStrategyDelegate and resolves the per-file delegate it needs.
            builder.Register(context => new GetFilesUpdateStrategy(
                context.Resolve<GetAppRemoteVersionFilePathsDelegate>(),
                context.Resolve<GetFileUpdateStrategyDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
                ).GetDelegate());
        }

        #region Logging

        private void LogTrace(string message, Exception exception = null)
        {
            // Each helper wraps the message, level and optional exception in one LogMessage for
            // the injected Log delegate.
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
