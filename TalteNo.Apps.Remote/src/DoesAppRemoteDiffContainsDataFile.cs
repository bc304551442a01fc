/*
 * Answers whether a remote diff, identified by a version patch link, holds a data file at a given
 * path. It asks the injected data-file-info delegate and treats any non-null result as yes.
 * Callers get the check as a delegate from GetDelegate, normally through the Autofac registration,
 * which builds the instance from resolved dependencies. DelegateExecute validates the arguments,
 * runs Execute, and turns four known remote failures into a bool through optional caller handlers,
 * rethrowing a failure when its handler is null. Cancellation is logged and rethrown, and any
 * other failure is logged and wrapped in FunctionFatalError unless it already is one.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class DoesAppRemoteDiffContainsDataFile
    {
        /// <summary>
        /// Returns true exactly when the info lookup returns non-null. All four handler arguments
        /// are passed as null, so the catch clauses in DelegateExecute decide what those failures
        /// mean for this check.
        /// </summary>
        private bool Execute(
            AppRemote appRemote, 
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret, 
            AppPassword? password, 
            AppPath path,
            CancellationToken cancellationToken)
        {
            return GetAppRemoteDiffDataFileInfo(appRemote, versionPatchLinkId, licenseSecret, password, path, cancellationToken, null, null, null, null) != null;
        }

        /// <summary>
        /// The lookup this check rests on, set once in the constructor.
        /// </summary>
        public GetAppRemoteDiffDataFileInfoDelegate GetAppRemoteDiffDataFileInfo { get; }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public DoesAppRemoteDiffContainsDataFile(
            GetAppRemoteDiffDataFileInfoDelegate getAppRemoteDiffDataFileInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion, 
            EndLogRegionDelegate endLogRegion)
        {
            // Every dependency is checked before any is stored, so a failed check means the
            // constructor throws and no instance is returned.
            Assert.IsNotNull(getAppRemoteDiffDataFileInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteDiffDataFileInfo = getAppRemoteDiffDataFileInfo;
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
            // These checks sit outside the try, so their exceptions reach the caller as thrown,
            // without being logged or wrapped in FunctionFatalError.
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
                // With no handler, the original exception is rethrown; a throw inside a catch
                // clause is not caught by the later clauses, so it is neither logged nor wrapped.
                if (onAppRemoteVersionPatchLinkNotFound == null)
                {
                    throw;
                }

                // The handler's result becomes the answer: null maps to false and anything else is
                // cast to bool, so a handler returning true reports the file as present despite
                // the failure.
                var result = onAppRemoteVersionPatchLinkNotFound(exception);
                if (result == null)
                {
                    return false;
                }
                return (bool) result;
            }
            catch (InvalidAppPassword exception)
            {
                // Same rule for a rejected password: rethrow when there is no handler, otherwise a
                // null result means false.
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                var result = onInvalidAppPassword(exception);
                if (result == null)
                {
                    return false;
                }
                return (bool) result;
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
                return (bool) result;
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
                return (bool) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level rather than as an error and rethrown
                // unchanged, so callers still see OperationCanceledException.
                LogInfo("DoesAppRemoteDiffContainsDataFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised by a called function is rethrown as is rather than
                // wrapped again, keeping a single wrapping layer.
                LogError("DoesAppRemoteDiffContainsDataFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and wrapped. This clause must
                // stay last, since C# rejects a general catch placed before more specific ones.
                LogError("DoesAppRemoteDiffContainsDataFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DoesAppRemoteDiffContainsDataFileDelegate GetDelegate()
        {
            // The method group binds to this instance, so the returned delegate keeps the instance
            // and its dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // With Autofac's default lifetime, each resolution builds a new instance; callers
            // receive only its bound delegate.
            builder.Register<DoesAppRemoteDiffContainsDataFileDelegate>((context) =>
            {
                var instance = new DoesAppRemoteDiffContainsDataFile(
                    context.Resolve<GetAppRemoteDiffDataFileInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()
                );

                return instance.GetDelegate();
            });
        }

        private void LogTrace(string message, Exception exception = null)
        {
            // Each log helper forwards to the injected Log delegate and differs only in
            // LogMessageType; the exception may be null.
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
