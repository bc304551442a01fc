/*
 * Estimates how many bytes an app update to a given remote version would download. It does this by
 * preparing the credentials the remote requires and then summing the sizes of the packages
 * selected by the update strategy. Execute works in a fixed order: root directory check, then
 * license key and auth token, then password, then strategy and package lookup. DelegateExecute
 * wraps it, turning each known failure into a call to its matching handler or a rethrow, and
 * wrapping any other exception in FunctionFatalError. GetDelegate exposes DelegateExecute as a
 * delegate, and RegisterInContainer registers that delegate with Autofac using dependencies
 * resolved from the container.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Api;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Every property is set once in the constructor and none is changed afterwards, so the
    /// instance keeps no state between calls made through the delegate from GetDelegate.
    /// </summary>
    public class GetAppPackagesUpdateTaskEstimatedTotalBytesCount
    {
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }

        /// <summary>
        /// These three requirement checks are each queried once per call in Execute, and their
        /// answers decide which credential steps run.
        /// </summary>
        public IsAppRemoteLicenseSecretRequiredDelegate IsAppRemoteLicenseSecretRequired { get; }

        public IsAppRemoteAuthTokenRequiredDelegate IsAppRemoteAuthTokenRequired { get; }

        public IsAppRemotePasswordRequiredDelegate IsAppRemotePasswordRequired { get; }

        public GetAppLicenseKeyDelegate GetAppLicenseKey { get; }

        public GetAppPasswordDelegate GetAppPassword { get; }

        public SetAppPasswordDelegate SetAppPassword { get; }

        public ValidateAndSaveAppLicenseKeyDelegate ValidateAndSaveAppLicenseKey { get; }

        public GetUpdateStrategyDelegate GetUpdateStrategy { get; }

        public GetFileUpdateStrategiesPackagesInfoDelegate GetFileUpdateStrategiesPackagesInfo { get; }

        /// <summary>
        /// Used only to exchange the remote secret and license secret for a JWT when the remote
        /// requires an auth token.
        /// </summary>
        public IApiConnection ApiConnection { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppPackagesUpdateTaskEstimatedTotalBytesCount(
            DoesAppRootDirExistDelegate doesAppRootDirExist,
            IsAppRemoteLicenseSecretRequiredDelegate isAppRemoteLicenseSecretRequired,
            IsAppRemoteAuthTokenRequiredDelegate isAppRemoteAuthTokenRequired,
            IsAppRemotePasswordRequiredDelegate isAppRemotePasswordRequired,
            GetAppLicenseKeyDelegate getAppLicenseKey, 
            GetAppPasswordDelegate getAppPassword, 
            SetAppPasswordDelegate setAppPassword, 
            ValidateAndSaveAppLicenseKeyDelegate validateAndSaveAppLicenseKey,
            GetUpdateStrategyDelegate getUpdateStrategy,
            GetFileUpdateStrategiesPackagesInfoDelegate getFileUpdateStrategiesPackagesInfo,
            IApiConnection apiConnection,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion, 
            EndLogRegionDelegate endLogRegion)
        {
            // Every dependency is checked here, so Execute and the log helpers invoke them without
            // further null checks.
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(isAppRemoteLicenseSecretRequired);
            Assert.IsNotNull(isAppRemoteAuthTokenRequired);
            Assert.IsNotNull(isAppRemotePasswordRequired);
            Assert.IsNotNull(getAppLicenseKey);
            Assert.IsNotNull(getAppPassword);
            Assert.IsNotNull(setAppPassword);
            Assert.IsNotNull(validateAndSaveAppLicenseKey);
            Assert.IsNotNull(getUpdateStrategy);
            Assert.IsNotNull(getFileUpdateStrategiesPackagesInfo);
            Assert.IsNotNull(apiConnection);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesAppRootDirExist = doesAppRootDirExist;
            IsAppRemoteLicenseSecretRequired = isAppRemoteLicenseSecretRequired;
            IsAppRemoteAuthTokenRequired = isAppRemoteAuthTokenRequired;
            IsAppRemotePasswordRequired = isAppRemotePasswordRequired;
            GetAppLicenseKey = getAppLicenseKey;
            GetAppPassword = getAppPassword;
            SetAppPassword = setAppPassword;
            ValidateAndSaveAppLicenseKey = validateAndSaveAppLicenseKey;
            GetUpdateStrategy = getUpdateStrategy;
            GetFileUpdateStrategiesPackagesInfo = getFileUpdateStrategiesPackagesInfo;
            ApiConnection = apiConnection;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns the total size of the packages needed to bring the app to appTargetVersionId, or
        /// throws the typed exceptions that DelegateExecute maps to handlers. A caller-supplied
        /// appLicenseKey or appPassword takes precedence over the stored one. Every callee receives
        /// CancellationToken.None, so this work cannot be cancelled by the caller.
        /// </summary>
        private BytesCount Execute(App app, AppRemote appRemote, AppVersionId appTargetVersionId,
            AppLicenseKey? appLicenseKey,
            AppPassword? appPassword,
            AppValidationMode appValidationMode)
        {
            // Checked first, so a missing root directory fails before any remote query or
            // credential lookup.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }

            bool isRemoteRequiringSecret = IsAppRemoteLicenseSecretRequired(appRemote, CancellationToken.None);
            bool isRemoteRequiringAuthToken = IsAppRemoteAuthTokenRequired(appRemote, CancellationToken.None);
            bool isRemoteRequiringPassword = IsAppRemotePasswordRequired(appRemote, CancellationToken.None);

            AppLicenseSecret? licenseSecret = null;

            if (isRemoteRequiringSecret)
            {
                // A license key is needed only when no auth token is required, or when one is
                // required but the remote has no auth key yet. If an auth key already exists, this
                // block is skipped and licenseSecret stays null.
                if (!isRemoteRequiringAuthToken || !appRemote.AuthKey.HasValue)
                {
                    // A caller-supplied key wins; otherwise the stored key is read. The callback
                    // turns an access failure into UnauthorizedAccessToAppRootDir, which
                    // DelegateExecute routes to its handler, and the later calls use the same
                    // pattern.
                    appLicenseKey = appLicenseKey ?? GetAppLicenseKey(app,
                                        e => { throw new UnauthorizedAccessToAppRootDir(); });

                    if (!appLicenseKey.HasValue)
                    {
                        throw new AppLicenseKeyRequired();
                    }

                    // The returned license secret goes into the context unless it is exchanged for
                    // an auth token just below; any exception raised here propagates to
                    // DelegateExecute.
                    licenseSecret = ValidateAndSaveAppLicenseKey(app,
                        appRemote.Secret,
                        appLicenseKey.Value,
                        CancellationToken.None,
                        onUnauthorizedAccess: e => { throw new UnauthorizedAccessToAppRootDir(); });
                    
                    if (isRemoteRequiringAuthToken)
                    {
                        // Exchanges the remote secret and the license secret for a JWT and stores
                        // it on appRemote, so the check below and the context built later see the
                        // new auth key.
                        appRemote.AuthKey = new AppAuthKey(TempApiUtils.MakeApiCall(timeout => ApiConnection.AuthenticateAppWithKey((string)appRemote.Secret,
                            licenseSecret.HasValue ? (string)licenseSecret.Value : null,
                            timeout,
                            CancellationToken.None))
                            .Jwt);

                        // Once the auth key is set, the license secret is dropped, so the context
                        // carries the token instead of the secret.
                        licenseSecret = null;
                    }
                }
            }

            // This can only fail when no license secret is required, because otherwise the block
            // above has just set the key or thrown.
            if (isRemoteRequiringAuthToken && !appRemote.AuthKey.HasValue)
            {
                throw new InvalidAppAuthKey();
            }

            // The password comes from the caller or from storage, and SetAppPassword then writes
            // it back so the stored value matches the one used for this call.
            if (isRemoteRequiringPassword)
            {
                appPassword = appPassword ?? (appPassword = GetAppPassword(app,
                                  appRemote.Secret,
                                  e => { throw new UnauthorizedAccessToAppRootDir(); }));

                // If neither source yields a password, the call ends with InvalidAppPassword.
                if (!appPassword.HasValue)
                {
                    throw new InvalidAppPassword();
                }

                SetAppPassword(app, appPassword.Value, appRemote.Secret, e => { throw new UnauthorizedAccessToAppRootDir(); });
            }

            // Bundles the credentials prepared above. licenseSecret is null unless a secret was
            // needed and not exchanged for an auth token.
            var context = new UpdateAppContext(app, appRemote, appTargetVersionId, licenseSecret, appPassword);

            // Only the per-file strategies matter for the estimate.
            ImmutableArray<FileUpdateStrategy> fileUpdateStrategies = GetUpdateStrategy(context,
                                                                              appValidationMode,
                                                                              CancellationToken.None,
                                                                              onUnauthorizedAccess: e => { throw new UnauthorizedAccessToAppRootDir(); }).FileStrategies;


            // With no files to update the estimate is zero, and the packages-info call is skipped
            // entirely.
            if (fileUpdateStrategies.Length == 0)
            {
                return new BytesCount(0);
            }

            // Sizes are widened to long and summed; for packages of 100, 250 and 0 bytes the
            // estimate is 350. LINQ's long Sum throws OverflowException on overflow, which
            // DelegateExecute wraps in FunctionFatalError.
            return new BytesCount(GetFileUpdateStrategiesPackagesInfo(
                context.AppRemote,
                context.TargetVersionId,
                context.LicenseSecret,
                context.Password,
                fileUpdateStrategies,
                CancellationToken.None,
                null,
                null,
                null, 
                null)
                .Sum(x => (long)x.Size));
        }

        /// <summary>
        /// The entry point returned by GetDelegate. After the argument checks it runs Execute. For
        /// each listed exception type it calls the matching handler and converts the handler's
        /// return value through ToBytesCount; a null handler rethrows the exception unchanged. An
        /// exception thrown inside a handler or by ToBytesCount leaves this method as is, because
        /// sibling catch clauses do not catch it.
        /// </summary>
        private BytesCount DelegateExecute(App app, AppRemote appRemote, AppVersionId appTargetVersionId,
            AppLicenseKey? appLicenseKey,
            AppPassword? appPassword,
            AppValidationMode appValidationMode,
            HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey,
            HandleExceptionAndReturnDelegate<AppLicenseKeyRequired> onAppLicenseKeyRequired,
            HandleExceptionAndReturnDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey,
            HandleExceptionAndReturnDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // The argument checks sit outside the try, so their failures reach the caller directly
            // instead of being wrapped as FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(appTargetVersionId, nameof(appTargetVersionId));
            Arg.IsValid(appLicenseKey, nameof(appLicenseKey));
            Arg.IsValid(appPassword, nameof(appPassword));

            try
            {
                return Execute(app, appRemote, appTargetVersionId, appLicenseKey, appPassword, appValidationMode);
            }
            catch (AppRootDirDoesNotExist e)
            {
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }

                return ToBytesCount(onAppRootDirDoesNotExist(e));
            }
            catch (UnauthorizedAccessToAppRootDir e)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }

                return ToBytesCount(onUnauthorizedAccessToAppRootDir(e));
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                return ToBytesCount(onInvalidAppAuthKey(e));
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                return ToBytesCount(onExpiredAppAuthKey(e));
            }
            catch (AppLicenseKeyRequired e)
            {
                if (onAppLicenseKeyRequired == null)
                {
                    throw;
                }

                return ToBytesCount(onAppLicenseKeyRequired(e));
            }
            catch (InvalidAppLicenseKey e)
            {
                if (onInvalidAppLicenseKey == null)
                {
                    throw;
                }

                return ToBytesCount(onInvalidAppLicenseKey(e));
            }
            catch (BlockedAppLicenseKey e)
            {
                if (onBlockedAppLicenseKey == null)
                {
                    throw;
                }

                return ToBytesCount(onBlockedAppLicenseKey(e));
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                return ToBytesCount(onInvalidAppPassword(e));
            }
            catch (AppRemoteNotFound e)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                return ToBytesCount(onAppRemoteNotFound(e));
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                return ToBytesCount(onAppRemoteVersionNotFound(e));
            }
            catch (OperationCanceledException)
            {
                // Execute passes no caller token, so this is reached only if a callee throws it.
                // It is logged at info level and rethrown unwrapped.
                LogInfo("GetAppPackagesUpdateTaskEstimatedTotalBytesCount has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // This is already a wrapped failure from another function, so it is rethrown as is
                // rather than wrapped a second time.
                LogError("GetAppPackagesUpdateTaskEstimatedTotalBytesCount failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and wrapped, so callers only ever
                // see the mapped types, cancellation or FunctionFatalError.
                LogError("GetAppPackagesUpdateTaskEstimatedTotalBytesCount finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Unboxes a handler's result: null gives default(BytesCount), a boxed BytesCount is
        /// returned as is, and any other type throws InvalidCastException.
        /// </summary>
        private static BytesCount ToBytesCount(object result)
        {
            return result == null ? default(BytesCount) : (BytesCount) result;
        }

        public GetAppPackagesUpdateTaskEstimatedTotalBytesCountDelegate GetDelegate()
        {
            // A method group conversion, so DelegateExecute's signature has to match
            // GetAppPackagesUpdateTaskEstimatedTotalBytesCountDelegate.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the delegate, not the class, as the service. By default Autofac runs this
            // factory on each resolution, building a new instance from the resolved dependencies.
            builder.Register(context =>
                new GetAppPackagesUpdateTaskEstimatedTotalBytesCount(
                    context.Resolve<DoesAppRootDirExistDelegate>(),
                    context.Resolve<IsAppRemoteLicenseSecretRequiredDelegate>(),
                    context.Resolve<IsAppRemoteAuthTokenRequiredDelegate>(),
                    context.Resolve<IsAppRemotePasswordRequiredDelegate>(),
                    context.Resolve<GetAppLicenseKeyDelegate>(),
                    context.Resolve<GetAppPasswordDelegate>(),
                    context.Resolve<SetAppPasswordDelegate>(),
                    context.Resolve<ValidateAndSaveAppLicenseKeyDelegate>(),
                    context.Resolve<GetUpdateStrategyDelegate>(),
                    context.Resolve<GetFileUpdateStrategiesPackagesInfoDelegate>(),
                    context.Resolve<IApiConnection>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each of these helpers wraps the message and optional exception in a LogMessage at a
        /// fixed level and passes it to Log.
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
