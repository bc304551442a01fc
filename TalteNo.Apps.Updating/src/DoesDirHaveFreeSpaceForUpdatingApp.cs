/*
 * Decides whether the app's directory has room for the packages that an update to a target version
 * would fetch. GetDelegate hands out DelegateExecute, and RegisterInContainer registers it in
 * Autofac. DelegateExecute checks its arguments and runs Execute, turning each listed failure into
 * a caller-supplied handler's result or rethrowing it. Execute first settles credentials: a
 * license secret, an auth key stored on the app remote, or a password. It then builds an update
 * context, gets the update strategy, fetches package info for the strategy's file strategies, and
 * compares their summed size with the free bytes reported for the app's path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Api;
using TalteNo.Api.Models;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Apps.Updating.Strategy;

using Arg = TalteNo.Core.CSharp.Arg;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// The injected collaborators are delegates held in read-only properties; the object's useful
    /// output is the bound delegate returned by GetDelegate.
    /// </summary>
    public class DoesDirHaveFreeSpaceForUpdatingApp
    {
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }

        public TalteNo.Apps.Remote.IsAppRemoteLicenseSecretRequiredDelegate IsAppRemoteLicenseSecretRequired { get; }

        public TalteNo.Apps.Remote.IsAppRemoteAuthTokenRequiredDelegate IsAppRemoteAuthTokenRequired { get; }

        public TalteNo.Apps.Remote.IsAppRemotePasswordRequiredDelegate IsAppRemotePasswordRequired { get; }

        public GetAppLicenseKeyDelegate GetAppLicenseKey { get; }

        public GetAppPasswordDelegate GetAppPassword { get; }

        public ValidateAppLicenseKeyBDelegate ValidateAppLicenseKeyB { get; }

        public TalteNo.Apps.Updating.Strategy.GetUpdateStrategyDelegate GetUpdateStrategy { get; }

        public TalteNo.Apps.Updating.Packaging.GetFileUpdateStrategiesPackagesInfoDelegate GetFileUpdateStrategiesPackagesInfo { get; }

        /// <summary>
        /// Called with the app's path; its result's Value is compared with the summed package size.
        /// </summary>
        public TalteNo.Core.IO.GetDirFreeSpaceBytesCountDelegate GetDirFreeSpaceBytesCount { get; }

        public TalteNo.Apps.Updating.Packaging.GetPackageDelegate GetPackage { get; }

        /// <summary>
        /// Used only when a token must be obtained, to exchange the remote secret and license
        /// secret for a JWT.
        /// </summary>
        public IApiConnection ApiConnection { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public DoesDirHaveFreeSpaceForUpdatingApp(
            DoesAppRootDirExistDelegate doesAppRootDirExist,
            TalteNo.Apps.Remote.IsAppRemoteLicenseSecretRequiredDelegate isAppRemoteLicenseSecretRequired,
            TalteNo.Apps.Remote.IsAppRemoteAuthTokenRequiredDelegate isAppRemoteAuthTokenRequired,
            TalteNo.Apps.Remote.IsAppRemotePasswordRequiredDelegate isAppRemotePasswordRequired,
            GetAppLicenseKeyDelegate getAppLicenseKey,
            GetAppPasswordDelegate getAppPassword,
            ValidateAppLicenseKeyBDelegate validateAppLicenseKeyB,
            TalteNo.Apps.Updating.Strategy.GetUpdateStrategyDelegate getUpdateStrategy,
            TalteNo.Apps.Updating.Packaging.GetFileUpdateStrategiesPackagesInfoDelegate
                getFileUpdateStrategiesPackagesInfo,
            TalteNo.Core.IO.GetDirFreeSpaceBytesCountDelegate getDirFreeSpaceBytesCount,
            TalteNo.Apps.Updating.Packaging.GetPackageDelegate getPackage,
            IApiConnection apiConnection,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Each dependency goes through Assert.IsNotNull before any of them is assigned, so all
            // checks run before the instance holds anything.
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(isAppRemoteLicenseSecretRequired);
            Assert.IsNotNull(isAppRemoteAuthTokenRequired);
            Assert.IsNotNull(isAppRemotePasswordRequired);
            Assert.IsNotNull(getAppLicenseKey);
            Assert.IsNotNull(getAppPassword);
            Assert.IsNotNull(validateAppLicenseKeyB);
            Assert.IsNotNull(getUpdateStrategy);
            Assert.IsNotNull(getFileUpdateStrategiesPackagesInfo);
            Assert.IsNotNull(getDirFreeSpaceBytesCount);
            Assert.IsNotNull(getPackage);
            Assert.IsNotNull(apiConnection);
            Assert.IsNotNull(log);
            Assert.IsNotNull<BeginLogRegionDelegate>(beginLogRegion);
            Assert.IsNotNull<EndLogRegionDelegate>(endLogRegion);

            DoesAppRootDirExist = doesAppRootDirExist;
            IsAppRemoteLicenseSecretRequired = isAppRemoteLicenseSecretRequired;
            IsAppRemoteAuthTokenRequired = isAppRemoteAuthTokenRequired;
            IsAppRemotePasswordRequired = isAppRemotePasswordRequired;
            GetAppLicenseKey = getAppLicenseKey;
            GetAppPassword = getAppPassword;
            ValidateAppLicenseKeyB = validateAppLicenseKeyB;
            GetUpdateStrategy = getUpdateStrategy;
            GetFileUpdateStrategiesPackagesInfo = getFileUpdateStrategiesPackagesInfo;
            GetDirFreeSpaceBytesCount = getDirFreeSpaceBytesCount;
            GetPackage = getPackage;
            ApiConnection = apiConnection;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Holds no exception handling of its own, so every failure propagates to DelegateExecute.
        /// The key and password are nullable so the caller may omit them and let them be loaded for
        /// the app.
        /// </summary>
        private bool Execute(
            App app,
            TalteNo.Apps.Remote.AppRemote appRemote,
            AppVersionId appTargetVersionId,
            AppLicenseKey? appLicenseKey,
            AppPassword? appPassword,
            AppValidationMode appValidationMode,
            CancellationToken cancellationToken)
        {
            // These three flags from the remote decide every credential branch below.
            bool isLicenseSecretRequired = IsAppRemoteLicenseSecretRequired(appRemote, cancellationToken, null);
            bool isAuthTokenRequired = IsAppRemoteAuthTokenRequired(appRemote, cancellationToken, null);
            bool isPasswordRequired = IsAppRemotePasswordRequired(appRemote, cancellationToken, null);

            AppLicenseSecret? licenseSecret = null;

            // A license secret is needed unless the remote also uses tokens and already holds an
            // auth key. Example: license and token required with AuthKey set skips this block; the
            // same without AuthKey validates the key and fetches a token; license required without
            // tokens validates the key and keeps the secret.
            if (isLicenseSecretRequired && !(isAuthTokenRequired && appRemote.AuthKey.HasValue))
            {
                if (!appLicenseKey.HasValue)
                {
                    // Falls back to a key loaded for the app; the error callback throws
                    // UnauthorizedAccessToAppRootDir, which DelegateExecute routes to its matching
                    // handler.
                    appLicenseKey = GetAppLicenseKey(app,
                        e => throw new UnauthorizedAccessToAppRootDir(null));
                }

                // Neither the caller nor the loaded key supplied a value, so the check cannot
                // continue.
                if (!appLicenseKey.HasValue)
                {
                    throw new AppLicenseKeyRequired(null);
                }

                // Validates the key against the remote's secret; the returned license secret is
                // later passed to the package-info lookup unless it is traded for a token.
                licenseSecret = ValidateAppLicenseKeyB(app, appRemote.Secret, appLicenseKey.Value, cancellationToken,
                    null, null,
                    e => throw new UnauthorizedAccessToAppRootDir(null));

                // With token auth, the license secret is exchanged for a JWT stored in
                // appRemote.AuthKey, then cleared so the context carries no license secret.
                if (isAuthTokenRequired)
                {
                    // MakeApiCall supplies the timeout to the lambda; when validation returned no
                    // secret, null is sent in its place.
                    var authentication = TempApiUtils.MakeApiCall<AppAuthentication>(timeout =>
                        ApiConnection.AuthenticateAppWithKey(
                            (string)appRemote.Secret,
                            licenseSecret.HasValue ? (string)licenseSecret.Value : null,
                            timeout,
                            cancellationToken));

                    appRemote.AuthKey = new AppAuthKey(authentication.Jwt);
                    licenseSecret = null;
                }
            }

            // Catches a token requirement that neither an existing AuthKey nor the exchange above
            // satisfied. Example: license not required, token required and AuthKey empty throws
            // here.
            if (isAuthTokenRequired && !appRemote.AuthKey.HasValue)
            {
                throw new InvalidAppAuthKey(null);
            }

            if (isPasswordRequired)
            {
                // A password passed by the caller takes precedence; otherwise one is loaded for
                // the app and remote secret.
                appPassword = appPassword ?? GetAppPassword(app, appRemote.Secret,
                    e => throw new UnauthorizedAccessToAppRootDir(null));

                if (!appPassword.HasValue)
                {
                    throw new InvalidAppPassword(null);
                }
            }

            // licenseSecret is null here when no license was required or when it was exchanged for
            // a token.
            var context = new UpdateAppContext(app, appRemote, appTargetVersionId, licenseSecret, appPassword);

            // Only the error callback is given; its throw maps that failure to
            // UnauthorizedAccessToAppRootDir like the other loaders.
            var updateStrategy = GetUpdateStrategy(context, appValidationMode, cancellationToken,
                e => throw new UnauthorizedAccessToAppRootDir(null),
                null, null, null, null, null);

            // The strategy's FileStrategies select which packages are counted; the credentials
            // come from the context built above.
            var packagesInfo = GetFileUpdateStrategiesPackagesInfo(
                context.AppRemote,
                context.TargetVersionId,
                context.LicenseSecret,
                context.Password,
                updateStrategy.FileStrategies,
                cancellationToken,
                null, null, null, null);

            // Sizes are summed as long, and Enumerable.Sum on long throws OverflowException on
            // overflow, which ends up wrapped as a fatal error. An empty list gives 0 required
            // bytes. Example: packages of 300 and 700 bytes need 1000.
            var requiredBytesCount = new BytesCount(packagesInfo.Sum(x => (long)x.Size));

            // Free space is measured for the app's own path, not a separate download location.
            var freeBytesCount = GetDirFreeSpaceBytesCount(context.App.Path, null);

            // Equality passes: 1000 free bytes for 1000 required returns true.
            return freeBytesCount.Value >= requiredBytesCount.Value;
        }

        /// <summary>
        /// Entry point behind the public delegate. Every catch below follows one pattern: a null
        /// handler rethrows the exception unchanged, a handler's null result becomes false, and any
        /// other result is cast to bool and returned.
        /// </summary>
        private bool DelegateExecute(
            App app,
            TalteNo.Apps.Remote.AppRemote appRemote,
            AppVersionId appTargetVersionId,
            AppLicenseKey? appLicenseKey,
            AppPassword? appPassword,
            AppValidationMode appValidationMode,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey,
            HandleExceptionAndReturnDelegate<AppLicenseKeyRequired> onAppLicenseKeyRequired,
            HandleExceptionAndReturnDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey,
            HandleExceptionAndReturnDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<TalteNo.Apps.Remote.AppRemoteNotFound> onAppRemoteNotFound,
            HandleExceptionAndReturnDelegate<TalteNo.Apps.Remote.AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // These checks sit outside the try, so their failures reach the caller without being
            // logged or wrapped in FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(appTargetVersionId, nameof(appTargetVersionId));
            Arg.IsValid(appLicenseKey, nameof(appLicenseKey));
            Arg.IsValid(appPassword, nameof(appPassword));

            try
            {
                return Execute(app, appRemote, appTargetVersionId, appLicenseKey, appPassword, appValidationMode,
                    cancellationToken);
            }
            catch (AppRootDirDoesNotExist ex)
            {
                // Without a handler the exception rethrows with its stack intact.
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onAppRootDirDoesNotExist.Invoke(ex);

                    if (handlerResult == null)
                    {
                        // A handler that returns null is read as "not enough space".
                        return false;
                    }
                    else
                    {
                        // A non-null result must be a boxed bool; any other type makes this cast
                        // throw InvalidCastException, which escapes unwrapped because it is raised
                        // inside a catch block.
                        return (bool)handlerResult;
                    }
                }
            }
            catch (UnauthorizedAccessToAppRootDir ex)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onUnauthorizedAccessToAppRootDir.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (InvalidAppAuthKey ex)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onInvalidAppAuthKey.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (ExpiredAppAuthKey ex)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onExpiredAppAuthKey.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (AppLicenseKeyRequired ex)
            {
                if (onAppLicenseKeyRequired == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onAppLicenseKeyRequired.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (InvalidAppLicenseKey ex)
            {
                if (onInvalidAppLicenseKey == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onInvalidAppLicenseKey.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (BlockedAppLicenseKey ex)
            {
                if (onBlockedAppLicenseKey == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onBlockedAppLicenseKey.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (InvalidAppPassword ex)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onInvalidAppPassword.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (TalteNo.Apps.Remote.AppRemoteNotFound ex)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onAppRemoteNotFound.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (TalteNo.Apps.Remote.AppRemoteVersionNotFound ex)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onAppRemoteVersionNotFound.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Caught before the general Exception case, so cancellation is logged and reaches
                // the caller as OperationCanceledException rather than a fatal error.
                LogInfo("DoesDirHaveFreeSpaceForUpdatingApp has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // The failure is already wrapped by a collaborator, so it is logged and rethrown
                // as is to avoid wrapping it twice.
                LogError("DoesDirHaveFreeSpaceForUpdatingApp failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                // Anything not handled above is logged with its details and wrapped. Callers
                // therefore see only FunctionFatalError, cancellation, argument-check failures,
                // and the listed exceptions that have no handler.
                LogError("DoesDirHaveFreeSpaceForUpdatingApp finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance and keeps it and its dependencies alive.
        /// </summary>
        public DoesDirHaveFreeSpaceForUpdatingAppDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for the delegate type: each resolution builds a new instance from
        /// the container's registrations and returns that instance's bound DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<DoesDirHaveFreeSpaceForUpdatingAppDelegate>(context =>
            {
                return new DoesDirHaveFreeSpaceForUpdatingApp(
                    context.Resolve<DoesAppRootDirExistDelegate>(),
                    context.Resolve<TalteNo.Apps.Remote.IsAppRemoteLicenseSecretRequiredDelegate>(),
                    context.Resolve<TalteNo.Apps.Remote.IsAppRemoteAuthTokenRequiredDelegate>(),
                    context.Resolve<TalteNo.Apps.Remote.IsAppRemotePasswordRequiredDelegate>(),
                    context.Resolve<GetAppLicenseKeyDelegate>(),
                    context.Resolve<GetAppPasswordDelegate>(),
                    context.Resolve<ValidateAppLicenseKeyBDelegate>(),
                    context.Resolve<TalteNo.Apps.Updating.Strategy.GetUpdateStrategyDelegate>(),
                    context.Resolve<TalteNo.Apps.Updating.Packaging.GetFileUpdateStrategiesPackagesInfoDelegate>(),
                    context.Resolve<GetDirFreeSpaceBytesCountDelegate>(),
                    context.Resolve<TalteNo.Apps.Updating.Packaging.GetPackageDelegate>(),
                    context.Resolve<IApiConnection>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate();
            });
        }

        /// <summary>
        /// Each helper packs the message and optional exception with its level into a LogMessage
        /// for the injected Log.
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
