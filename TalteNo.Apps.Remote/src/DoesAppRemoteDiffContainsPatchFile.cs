/*
 * Answers whether a remote diff, identified by a version patch link, holds a patch file at a given
 * path. It asks the injected patch-file-info delegate and treats any non-null result as yes.
 * Callers get the check as a delegate from GetDelegate, normally through the Autofac registration,
 * which builds the instance from resolved dependencies. DelegateExecute validates the arguments,
 * runs Execute, and maps four known remote failures to a bool through optional caller handlers,
 * rethrowing a failure when its handler is null. Cancellation is logged and rethrown, and any
 * other failure is logged and wrapped in FunctionFatalError unless it already is one.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class DoesAppRemoteDiffContainsPatchFile
    {
        /// <summary>
        /// Returns true exactly when the patch-file lookup returns non-null. All four handlers are
        /// passed as null, leaving the meaning of those failures to the catch clauses in
        /// DelegateExecute.
        /// </summary>
        private bool Execute(
            AppRemote appRemote,
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            AppPath path,
            CancellationToken cancellationToken)
        {
            return GetAppRemoteDiffPatchFileInfo(appRemote, versionPatchLinkId, licenseSecret, password, path, cancellationToken, null, null, null, null) != null;
        }

        /// <summary>
        /// The lookup this check depends on, assigned once in the constructor.
        /// </summary>
        public GetAppRemoteDiffPatchFileInfoDelegate GetAppRemoteDiffPatchFileInfo { get; }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public DoesAppRemoteDiffContainsPatchFile(
            GetAppRemoteDiffPatchFileInfoDelegate getAppRemoteDiffPatchFileInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // All four dependencies are checked before any is stored, so a failed check means the
            // constructor throws and no instance is returned.
            Assert.IsNotNull(getAppRemoteDiffPatchFileInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteDiffPatchFileInfo = getAppRemoteDiffPatchFileInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private bool DelegateExecute(
            AppRemote appRemote,
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            AppPath path,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey
        )
        {
            // Validation runs before the try, so its exceptions reach the caller directly,
            // unlogged and unwrapped.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionPatchLinkId, nameof(versionPatchLinkId));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));
            Arg.IsValid(password, nameof(password));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(
                    appRemote,
                    versionPatchLinkId,
                    licenseSecret,
                    password,
                    path,
                    cancellationToken
                );
            }
            catch (AppRemoteVersionPatchLinkNotFound exception)
            {
                // Without a handler, the original exception is rethrown; a throw from inside a
                // catch clause skips the later clauses, so it is not logged or wrapped.
                if (onAppRemoteVersionPatchLinkNotFound == null)
                {
                    throw;
                }

                // The handler decides the answer: a null result becomes false, and any other
                // result is cast to bool, so returning true reports the patch file as present
                // despite the failure.
                var result = onAppRemoteVersionPatchLinkNotFound(exception);
                if (result == null)
                {
                    return false;
                }
                return (bool)result;
            }
            catch (InvalidAppPassword exception)
            {
                // Same rule for a rejected password: rethrow without a handler, otherwise a null
                // result gives false.
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                var result = onInvalidAppPassword(exception);
                if (result == null)
                {
                    return false;
                }
                return (bool)result;
            }
            catch (InvalidAppAuthKey exception)
            {
                // Same rule for an invalid auth key.
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                var result = onInvalidAppAuthKey(exception);
                if (result == null)
                {
                    return false;
                }
                return (bool)result;
            }
            catch (ExpiredAppAuthKey exception)
            {
                // Same rule for an expired auth key.
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                var result = onExpiredAppAuthKey(exception);
                if (result == null)
                {
                    return false;
                }
                return (bool)result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as information, not an error, and is rethrown unchanged so
                // OperationCanceledException still reaches the caller.
                LogInfo("DoesAppRemoteDiffContainsPatchFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a called function passes through unwrapped, so
                // failures carry one wrapping layer.
                LogError("DoesAppRemoteDiffContainsPatchFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Everything else is logged with its exception and wrapped. This general clause
                // has to stay after the specific ones, as C# rejects the reverse order.
                LogError("DoesAppRemoteDiffContainsPatchFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DoesAppRemoteDiffContainsPatchFileDelegate GetDelegate()
        {
            // The returned delegate is bound to this instance and keeps it, with its dependencies,
            // alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Autofac's default lifetime creates a fresh instance on each resolution, and only its
            // bound delegate is handed out.
            builder.Register<DoesAppRemoteDiffContainsPatchFileDelegate>((context) =>
            {
                var instance = new DoesAppRemoteDiffContainsPatchFile(
                    context.Resolve<GetAppRemoteDiffPatchFileInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()
                );

                return instance.GetDelegate();
            });
        }

        private void LogTrace(string message, Exception exception = null)
        {
            // The log helpers all forward to the injected Log delegate and differ only in
            // LogMessageType; the exception is optional.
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
