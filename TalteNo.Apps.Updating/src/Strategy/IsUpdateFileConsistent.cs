/*
 * Checks whether a local file still matches what the remote records for the version the file
 * claims to be at, so that patches built against that version can apply to it. Execute compares
 * the recorded size and hash with the remote file info and skips any value that either side lacks.
 * DelegateExecute adds argument checks, an optional handler for a missing version, and the same
 * logging and FunctionFatalError wrapping as IsFileUpdatePatchesStrategyPossible.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    public class IsUpdateFileConsistent
    {
        public GetAppRemoteVersionFileInfoDelegate GetAppRemoteVersionFileInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public IsUpdateFileConsistent(GetAppRemoteVersionFileInfoDelegate getAppRemoteVersionFileInfo,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteVersionFileInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionFileInfo = getAppRemoteVersionFileInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns false only on a definite mismatch or when the remote has no info for the file;
        /// unknown values pass.
        /// </summary>
        private bool Execute(AppRemote appRemote, UpdateFileState state, CancellationToken cancellationToken)
        {
            // With neither a size nor a hash recorded locally there is nothing to compare, so the
            // file counts as consistent without a remote call.
            if (!state.Size.HasValue && !state.Hash.HasValue)
            {
                return true;
            }

            AppRemoteVersionFileInfo? versionFileInfo =
                GetAppRemoteVersionFileInfo(appRemote, state.VersionId, state.Path, cancellationToken);

            // The remote holds no record of this path in this version.
            if (!versionFileInfo.HasValue)
            {
                return false;
            }

            // Example: a local size of 1024 against a remote 2048 gives false; a remote size of
            // null skips this check.
            if (state.Size.HasValue
                && versionFileInfo.Value.Size.HasValue
                && (long?) versionFileInfo.Value.Size != state.Size.Value)
            {
                return false;
            }

            // This check runs independently of the size check, so a matching size with a differing
            // hash still gives false.
            if (state.Hash.HasValue && versionFileInfo.Value.Hash.HasValue &&
                (ImmutableArray<byte>) versionFileInfo.Value.Hash.Value != state.Hash.Value.Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Without an onAppRemoteVersionNotFound handler a missing version propagates; with one,
        /// its result is returned, with null meaning false.
        /// </summary>
        private bool DelegateExecute(AppRemote appRemote, UpdateFileState state,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(state, nameof(state));

            try
            {
                return Execute(appRemote, state, cancellationToken);
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                object result = onAppRemoteVersionNotFound(e);
                return result != null && (bool) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation and FunctionFatalError pass through after logging; any other
                // exception is logged and wrapped in FunctionFatalError.
                LogInfo("IsUpdateFileConsistent has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("IsUpdateFileConsistent failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("IsUpdateFileConsistent finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Binds DelegateExecute to this instance for use as an IsUpdateFileConsistentDelegate.
        /// </summary>
        public IsUpdateFileConsistentDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers the delegate, which is the form IsFileUpdatePatchesStrategyPossible resolves
        /// from the container.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                    new IsUpdateFileConsistent(context.Resolve<GetAppRemoteVersionFileInfoDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()).GetDelegate())
                ;
        }

        /// <summary>
        /// Wraps the message, its level and an optional exception in a LogMessage for the injected
        /// Log delegate.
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
