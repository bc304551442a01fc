/*
 * Finds, for one file path, the data-file entry in the package info that an injected diff-info
 * function returns for a remote app and a version patch link. Execute and DelegateExecute are
 * private, so callers reach the lookup only through the delegate from GetDelegate, which
 * RegisterInContainer wires into Autofac. DelegateExecute checks the arguments, runs Execute, and
 * hands four known exceptions to optional caller handlers. Cancellation and FunctionFatalError are
 * logged and rethrown, and any other exception is logged and wrapped in FunctionFatalError.
 */
using System;
using System.Threading;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using Autofac;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// Gets the app remote package data file info for the diff between local version and remote version.
    /// </summary>
    public class GetAppRemoteDiffDataFileInfo
    {
        public GetAppRemoteDiffInfoDelegate GetAppRemoteDiffInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }


        public GetAppRemoteDiffDataFileInfo(GetAppRemoteDiffInfoDelegate getAppRemoteDiffInfo,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            // These asserts run at construction, so the log helpers below can call Log without
            // checking it for null.
            Assert.IsNotNull(getAppRemoteDiffInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            GetAppRemoteDiffInfo = getAppRemoteDiffInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <exception cref="AppRemoteVersionPatchLinkNotFound">Throw when the remote version patch link could not be found.</exception>
        /// <exception cref="InvalidAppPassword">Throw when attempting to access the remote package with a password but the password is invalid.</exception>
        /// <exception cref="ApiConnectionException">Throw when a general API problem occurred.</exception>
        private AppRemotePackageDataFileInfo? Execute(AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret, AppPassword? password, AppPath path, CancellationToken cancellationToken)
        {
            // The whole package info for the patch link is fetched, and then its file entries are
            // scanned in order.
            AppRemotePackageInfo info = GetAppRemoteDiffInfo(appRemote, versionPatchLinkId,
                licenseSecret, password, cancellationToken);
            // Only entries that have a data file are compared, so entries without one are skipped.
            // If several entries share the path, the first one is taken.
            AppRemotePackageFileInfo? fileInfo = info.FilesInfo.FirstOrNull(x => x.DataFileInfo.HasValue
                                                                               && x.DataFileInfo.Value.Path ==
                                                                               path);
            // When no entry matches, the null-conditional makes the result null instead of
            // throwing.
            return fileInfo?.DataFileInfo;
        }

        private AppRemotePackageDataFileInfo? DelegateExecute(AppRemote appRemote,
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret, AppPassword? password, AppPath path, CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound>? onAppRemoteVersionPatchLinkNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword>? onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey>? onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey>? onExpiredAppAuthKey)
        {
            // Validation runs outside the try block, so argument errors reach the caller as they
            // are thrown and are not wrapped as FunctionFatalError.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionPatchLinkId, nameof(versionPatchLinkId));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));
            Arg.IsValid(password, nameof(password));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(appRemote, versionPatchLinkId, licenseSecret, password, path, cancellationToken);
            }
            catch (AppRemoteVersionPatchLinkNotFound exception)
                when (onAppRemoteVersionPatchLinkNotFound != null)
            {
                // Each when filter applies its catch only if that handler was passed. With a null
                // handler the exception skips this clause, is caught by the general Exception
                // clause, and is wrapped as FunctionFatalError.
                var result = onAppRemoteVersionPatchLinkNotFound(exception);
                // The handler's result is converted to the nullable return type, and a null result
                // becomes a null return.
                return result != null ? (AppRemotePackageDataFileInfo?) result : null;
            }
            catch (InvalidAppPassword exception)
                when (onInvalidAppPassword != null)
            {
                var result = onInvalidAppPassword(exception);
                return result != null ? (AppRemotePackageDataFileInfo?) result : null;
            }
            catch (InvalidAppAuthKey exception)
                when (onInvalidAppAuthKey != null)
            {
                var result = onInvalidAppAuthKey(exception);
                return result != null ? (AppRemotePackageDataFileInfo?) result : null;
            }
            catch (ExpiredAppAuthKey exception)
                when (onExpiredAppAuthKey != null)
            {
                var result = onExpiredAppAuthKey(exception);
                return result != null ? (AppRemotePackageDataFileInfo?) result : null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown unchanged, so callers can tell
                // it apart from failures.
                LogInfo(nameof(GetAppRemoteDiffDataFileInfo) + " has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An error that is already a FunctionFatalError is rethrown as is, so it is not
                // wrapped a second time.
                LogError(nameof(GetAppRemoteDiffDataFileInfo) + " failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // This clause also catches the four handled exception types when their handler was
                // null, and logs them as errors before wrapping.
                LogError(nameof(GetAppRemoteDiffDataFileInfo) + " finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemoteDiffDataFileInfoDelegate GetDelegate()
        {
            // The method group conversion binds this instance, so the delegate keeps the injected
            // dependencies alive for as long as it is held.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution builds a new instance from the container's registered delegates and
            // hands out only its bound delegate.
            builder.Register<GetAppRemoteDiffDataFileInfoDelegate>(context => new GetAppRemoteDiffDataFileInfo(
                context.Resolve<GetAppRemoteDiffInfoDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
            ).GetDelegate());
        }

        /// <summary>
        /// The log helpers wrap the message and an optional exception in a LogMessage with a fixed
        /// severity and pass it to the injected Log delegate.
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
