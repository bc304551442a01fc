/*
 * Updates an installed app to a target version by calling injected delegates in a fixed order.
 * First it checks the root directory and stores the remote secret. It then obtains a license key,
 * an auth token or a password, each only where the remote requires it. Next it repeats restore,
 * plan and apply until a pass succeeds, raising the validation mode after each failure, and then
 * runs AppUpdated actions, records the version, updates start info and adds executable rights.
 * Each call gets an error callback that throws a specific exception, and DelegateExecute routes
 * those to optional caller handlers. RegisterInContainer builds an instance through Autofac and
 * exposes only its delegate.
 */
using System;
using System.Threading;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Autofac;
using TalteNo.Api.Models;
using System.Linq;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Contains method to update an app to the target version.
    /// </summary>
    public class UpdateApp
    {
        /// <summary>
        /// Each dependency is a delegate assigned only in the constructor. The private setters keep
        /// callers from swapping them, and Execute calls them in a fixed order.
        /// </summary>
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; private set; }

        public IsAppRemoteLicenseSecretRequiredDelegate IsAppRemoteLicenseSecretRequired { get; private set; }

        public IsAppRemoteAuthTokenRequiredDelegate IsAppRemoteAuthTokenRequired { get; private set; }

        public IsAppRemotePasswordRequiredDelegate IsAppRemotePasswordRequired { get; private set; }

        public GetAppLicenseKeyDelegate GetAppLicenseKey { get; private set; }

        public GetAppPasswordDelegate GetAppPassword { get; private set; }

        public SetAppPasswordDelegate SetAppPassword { get; private set; }

        public ValidateAndSaveAppLicenseKeyDelegate ValidateAndSaveAppLicenseKey { get; private set; }

        public RestoreAppDelegate RestoreApp { get; private set; }

        public GetUpdateStrategyDelegate GetUpdateStrategy { get; private set; }

        public GetAppInstalledVersionIdDelegate GetAppInstalledVersionId { get; private set; }

        public SetAppInstalledVersionIdDelegate SetAppInstalledVersionId { get; private set; }

        public SetAppSecretDelegate SetAppSecret { get; private set; }

        public SetAppLastInstalledVersionIdDelegate SetAppLastInstalledVersionId { get; private set; }

        public UpdateAppFilesDelegate UpdateAppFiles { get; private set; }

        public CreateAppDirsDelegate CreateAppDirs { get; private set; }

        public DeleteRedundantAppEntriesDelegate DeleteRedundantAppEntries { get; private set; }

        public WriteAppMetaDataCacheDelegate WriteAppMetaDataCache { get; private set; }

        public UpdateAppStartInfoDelegate UpdateAppStartInfo { get; private set; }

        public AddExecutableRightsToAppFilesDelegate AddExecutableRightsToAppFiles { get; private set; }

        public GetAppRemoteActionsInfoDelegate GetAppRemoteActionsInfo { get; private set; }

        public ExecuteAppActionDelegate ExecuteAppAction { get; private set; }

        /// <summary>
        /// Used only when the remote needs both a license and an auth token and has no auth key
        /// yet. It trades the remote secret and license secret for a JWT.
        /// </summary>
        public IApiConnection ApiConnection { get; private set; }

        /// <summary>
        /// Reached through the LogTrace, LogInfo, LogWarning and LogError wrappers, which set the
        /// message type.
        /// </summary>
        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        /// <summary>
        /// Every argument passes Assert.IsNotNull before any property is assigned, so a missing
        /// dependency fails at construction rather than in the middle of an update.
        /// </summary>
        public UpdateApp(
            DoesAppRootDirExistDelegate doesAppRootDirExist,
            IsAppRemoteLicenseSecretRequiredDelegate isAppRemoteLicenseSecretRequired,
            IsAppRemoteAuthTokenRequiredDelegate isAppRemoteAuthTokenRequired,
            IsAppRemotePasswordRequiredDelegate isAppRemotePasswordRequired,
            GetAppLicenseKeyDelegate getAppLicenseKey,
            GetAppPasswordDelegate getAppPassword,
            SetAppPasswordDelegate setAppPassword,
            ValidateAndSaveAppLicenseKeyDelegate validateAndSaveAppLicenseKey,
            RestoreAppDelegate restoreApp,
            GetUpdateStrategyDelegate getUpdateStrategy,
            GetAppInstalledVersionIdDelegate getAppInstalledVersionId,
            SetAppInstalledVersionIdDelegate setAppInstalledVersionId,
            SetAppSecretDelegate setAppSecret,
            SetAppLastInstalledVersionIdDelegate setAppLastInstalledVersionId,
            UpdateAppFilesDelegate updateAppFiles,
            CreateAppDirsDelegate createAppDirs,
            DeleteRedundantAppEntriesDelegate deleteRedundantAppEntries,
            WriteAppMetaDataCacheDelegate writeAppMetaDataCache,
            UpdateAppStartInfoDelegate updateAppStartInfo,
            AddExecutableRightsToAppFilesDelegate addExecutableRightsToAppFiles,
            GetAppRemoteActionsInfoDelegate getAppRemoteActionsInfo,
            ExecuteAppActionDelegate executeAppAction,
            IApiConnection apiConnection,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(isAppRemoteLicenseSecretRequired);
            Assert.IsNotNull(isAppRemoteAuthTokenRequired);
            Assert.IsNotNull(isAppRemotePasswordRequired);
            Assert.IsNotNull(getAppLicenseKey);
            Assert.IsNotNull(getAppPassword);
            Assert.IsNotNull(setAppPassword);
            Assert.IsNotNull(validateAndSaveAppLicenseKey);
            Assert.IsNotNull(restoreApp);
            Assert.IsNotNull(getUpdateStrategy);
            Assert.IsNotNull(getAppInstalledVersionId);
            Assert.IsNotNull(setAppInstalledVersionId);
            Assert.IsNotNull(setAppSecret);
            Assert.IsNotNull(setAppLastInstalledVersionId);
            Assert.IsNotNull(updateAppFiles);
            Assert.IsNotNull(createAppDirs);
            Assert.IsNotNull(deleteRedundantAppEntries);
            Assert.IsNotNull(writeAppMetaDataCache);
            Assert.IsNotNull(updateAppStartInfo);
            Assert.IsNotNull(addExecutableRightsToAppFiles);
            Assert.IsNotNull(getAppRemoteActionsInfo);
            Assert.IsNotNull(executeAppAction);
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
            RestoreApp = restoreApp;
            GetUpdateStrategy = getUpdateStrategy;
            GetAppInstalledVersionId = getAppInstalledVersionId;
            SetAppInstalledVersionId = setAppInstalledVersionId;
            SetAppSecret = setAppSecret;
            SetAppLastInstalledVersionId = setAppLastInstalledVersionId;
            UpdateAppFiles = updateAppFiles;
            CreateAppDirs = createAppDirs;
            DeleteRedundantAppEntries = deleteRedundantAppEntries;
            WriteAppMetaDataCache = writeAppMetaDataCache;
            UpdateAppStartInfo = updateAppStartInfo;
            AddExecutableRightsToAppFiles = addExecutableRightsToAppFiles;
            GetAppRemoteActionsInfo = getAppRemoteActionsInfo;
            ExecuteAppAction = executeAppAction;
            ApiConnection = apiConnection;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Performs the whole update and reports each problem by throwing a typed exception for
        /// DelegateExecute to route. The appLicenseKey and appPassword parameters are reassigned
        /// locally when they are filled from stored values.
        /// </summary>
        private void Execute(
            App app,
            AppRemote appRemote,
            AppVersionId appTargetVersionId,
            AppLicenseKey? appLicenseKey,
            AppPassword? appPassword,
            AppValidationMode appValidationMode,
            ReportProgressDelegate<UpdateAppProgress> reportProgress,
            CancellationToken cancellationToken)
        {
            // The root directory must exist before anything below reads or writes app state,
            // beginning with SetAppSecret.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }

            // The secret is stored before the remote requirements are queried, so later
            // stored-value reads such as GetAppPassword are keyed by the same secret.
            SetAppSecret(app, appRemote.Secret, e => { throw new UnpredictedException(e); });

            // All three requirements are fetched up front, so every later branch works from these
            // fixed flags even after appRemote.AuthKey changes.
            bool licenceValidationRequired = IsAppRemoteLicenseSecretRequired(appRemote, cancellationToken);
            bool authRequired = IsAppRemoteAuthTokenRequired(appRemote, cancellationToken);
            bool passwordRequired = IsAppRemotePasswordRequired(appRemote, cancellationToken);

            // Stays null unless a license is validated and no token exchange follows; the value
            // ends up in UpdateAppContext.
            AppLicenseSecret? licenseSecret = null;

            if (licenceValidationRequired)
            {
                // The license path runs when no token is needed, or when a token is needed but
                // none exists yet. Example: license and auth are both required and AuthKey is
                // already set, so the license is skipped and only the auth check below applies.
                if (!authRequired || !appRemote.AuthKey.HasValue)
                {
                    // A key passed in by the caller takes precedence, and the stored key is read
                    // only when none was given. A read failure becomes
                    // UnauthorizedAccessToAppRootDir.
                    if (!appLicenseKey.HasValue)
                    {
                        appLicenseKey = GetAppLicenseKey(app, e =>
                        {
                            throw new UnauthorizedAccessToAppRootDir();
                        });
                    }

                    // Neither the caller nor storage supplied a key, so AppLicenseKeyRequired is
                    // raised for the caller's handler to deal with.
                    if (!appLicenseKey.HasValue)
                    {
                        throw new AppLicenseKeyRequired();
                    }

                    // Validation returns a nullable license secret. The two nulls leave the
                    // optional handlers unset, and an access failure is mapped like the other file
                    // operations.
                    licenseSecret = ValidateAndSaveAppLicenseKey(app, appRemote.Secret, appLicenseKey.Value, cancellationToken, null, null, e =>
                    {
                        throw new UnauthorizedAccessToAppRootDir();
                    });

                    // When a token is required, the license secret serves only to obtain a JWT,
                    // which is stored on the caller's appRemote object. licenseSecret is then
                    // cleared so the context carries no license secret. MakeApiCall supplies the
                    // timeout, and a null secret is sent as a null string.
                    if (authRequired)
                    {
                        appRemote.AuthKey = new AppAuthKey(TempApiUtils.MakeApiCall(timeout => ApiConnection.AuthenticateAppWithKey((string)appRemote.Secret, licenseSecret.HasValue ? (string)licenseSecret.Value : null, timeout, cancellationToken)).Jwt);
                        licenseSecret = null;
                    }
                }
            }

            // By this point a required token must be present, either passed in or obtained above.
            // Example: auth is required, no license is required and AuthKey is unset, so this
            // throws InvalidAppAuthKey.
            if (authRequired)
            {
                if (!appRemote.AuthKey.HasValue)
                {
                    throw new InvalidAppAuthKey();
                }
            }

            // A caller-supplied password is used first and the stored one second. It is saved
            // again with the secret, so later runs can read it without the caller passing it.
            if (passwordRequired)
            {
                appPassword = appPassword ?? GetAppPassword(app, appRemote.Secret, e =>
                {
                    throw new UnauthorizedAccessToAppRootDir();
                });

                if (!appPassword.HasValue)
                {
                    throw new InvalidAppPassword();
                }

                SetAppPassword(app, appPassword.Value, appRemote.Secret, e =>
                {
                    throw new UnauthorizedAccessToAppRootDir();
                });
            }

            // Carries the resolved credentials and target version to restore, strategy planning,
            // file updates and start info.
            var updateAppContext = new UpdateAppContext(
                app, 
                appRemote, 
                appTargetVersionId, 
                licenseSecret,
                appPassword);

            // The loop's exit flag. Only the success branch that does not raise the mode sets it.
            bool appRestored = false;

            // Each pass restores, plans and applies the update, and the loop ends only when a pass
            // completes without UpdateAppFailure while the mode is no longer MetaData or auto-repair
            // is disabled. Example: a first pass in MetaData that succeeds sets Hashes and runs a
            // second pass, which then ends the loop.
            do
            {
                // Restore runs at the start of every pass, so a retry begins from a restored state
                // rather than from what the failed pass left behind.
                RestoreApp(updateAppContext, cancellationToken, e =>
                {
                    throw new UnauthorizedAccessToAppRootDir();
                });

                // The plan is built from the current mode, so a mode raised by the previous pass
                // produces a new plan.
                UpdateStrategy updateStrategy = GetUpdateStrategy(
                    updateAppContext,
                    appValidationMode, 
                    cancellationToken, 
                    e => { throw new UnauthorizedAccessToAppRootDir(); });

                // A known installed version is copied to last-installed before it is cleared
                // below, so the previous version stays on record while the installed version is
                // null.
                AppVersionId? installedAppVersionId = GetAppInstalledVersionId(updateAppContext.App, e =>
                {
                    throw new UnpredictedException(e);
                });
                if (installedAppVersionId != null) 
                {
                    SetAppLastInstalledVersionId(updateAppContext.App, installedAppVersionId, e => { throw new UnpredictedException(e); });
                }

                // we overwrite installed version because the update progress can change it 
                SetAppInstalledVersionId(updateAppContext.App, null, e => { throw new UnpredictedException(e); });

                // Written before any entry is deleted or any file changed, so the cleared
                // installed version is already in the cache if the pass stops partway.
                WriteAppMetaDataCache(updateAppContext.App, e => { throw new UnauthorizedAccessToAppRootDir(); });

                try
                {
                    // The order is delete, then create directories, then update files. Entries the
                    // strategy marks for removal are gone before new content is written.
                    DeleteRedundantAppEntries(updateAppContext.App, 
                        updateStrategy.EntriesToDelete, 
                        e => { throw new UnauthorizedAccessToAppRootDir(); });

                    // The dirs are made before the files, so no file written into them is replaced.
                    CreateAppDirs(updateAppContext.App, 
                        updateAppContext.TargetVersionId, 
                        updateStrategy.DirsToCreate, 
                        e => { throw new UnauthorizedAccessToAppRootDir(); });

                    // Both the access callback and the free-space callback throw exceptions other
                    // than UpdateAppFailure. Such exceptions are not caught below, so they leave
                    // the loop through finally and reach DelegateExecute. The null leaves an
                    // optional handler unset.
                    UpdateAppFiles(updateAppContext, 
                        updateStrategy.FileStrategies, 
                        reportProgress, 
                        cancellationToken, 
                        e => { throw new UnauthorizedAccessToAppRootDir(); }, 
                        null, 
                        e => { throw new OutOfAppRootDirFreeSpace(); });

                    // A successful pass in MetaData mode is not trusted on its own. Unless
                    // PK_PATCHER_DISABLE_AUTOREPAIR is set to any value, the mode is raised to
                    // Hashes and the loop runs once more so files are checked against their
                    // hashes. Setting the variable, or starting in any other mode, ends the loop
                    // after the first successful pass.
                    if (appValidationMode == AppValidationMode.MetaData && System.Environment.GetEnvironmentVariable("PK_PATCHER_DISABLE_AUTOREPAIR") == null)
                    {
                        // appRestored stays false, so the loop runs again in Hashes mode.
                        appValidationMode = AppValidationMode.Hashes;
                    }
                    else
                    {
                        // The only place the exit flag is set, whatever mode the pass ran in.
                        appRestored = true;
                    }
                }
                catch (UpdateAppFailure e)
                {
                    // On failure the mode steps up one level, MetaData to FileSystem and FileSystem to
                    // Hashes. Hashes has no higher level, so it stays Hashes, and the next pass
                    // retries with the same mode.
                    if (appValidationMode == AppValidationMode.MetaData)
                    {
                        appValidationMode = AppValidationMode.FileSystem;
                    }
                    else if (appValidationMode == AppValidationMode.FileSystem)
                    {
                        appValidationMode = AppValidationMode.Hashes;
                    }

                    // After logging, the loop repeats with the updated mode. It ends only on a
                    // successful pass or when an exception other than UpdateAppFailure escapes.
                    LogWarning($"Update has failed. Retrying with higher validation mode: {appValidationMode}", e);
                }
                finally
                {
                    // Runs after every pass, whether it succeeded or failed. If this callback
                    // throws, its exception replaces any exception already in flight.
                    WriteAppMetaDataCache(updateAppContext.App, e =>
                    {
                        throw new UnauthorizedAccessToAppRootDir();
                    });
                }
            } while (!appRestored);

            // Only actions with an AppUpdated trigger run, and they run after the files are in place
            // but before the target version is recorded. A failing action therefore leaves no
            // installed version set.
            ImmutableArray<AppRemoteActionInfo> appRemoteActionsInfoArray = GetAppRemoteActionsInfo(appRemote, cancellationToken);
            // Every action info is checked. One with several triggers runs once if any of them is
            // AppUpdated.
            foreach (AppRemoteActionInfo actionInfo in appRemoteActionsInfoArray)
            {
                if (actionInfo.Triggers.Any(x => x.Type == AppRemoteActionTriggerType.AppUpdated))
                {
                    ExecuteAppAction(updateAppContext.App, actionInfo, e =>
                    {
                        throw new UnauthorizedAccessToAppRootDir();
                    });
                }
            }

            // Installed and last-installed both become the target, so after a successful update
            // they match.
            SetAppInstalledVersionId(updateAppContext.App, updateAppContext.TargetVersionId, e => { throw new UnpredictedException(e); });
            SetAppLastInstalledVersionId(updateAppContext.App, updateAppContext.TargetVersionId, e => { throw new UnpredictedException(e); });

            // Writes the recorded version to the cache before the start info and rights steps,
            // which can still fail.
            WriteAppMetaDataCache(updateAppContext.App, e =>
            {
                throw new UnauthorizedAccessToAppRootDir();
            });

            // Start info is built from the context after the files and version are final. The null
            // leaves an optional handler unset.
            UpdateAppStartInfo(updateAppContext,
                cancellationToken,
                e => { throw new UnauthorizedAccessToAppRootDir(); },
                null);

            // Rights are added after all files are written, so files created during the loop are
            // included.
            AddExecutableRightsToAppFiles(
                updateAppContext.App,
                e => { throw new UnauthorizedAccessToAppRootDir(); });

            // The final cache write, covering the start info and rights changes.
            WriteAppMetaDataCache(updateAppContext.App, e =>
            {
                throw new UnauthorizedAccessToAppRootDir();
            });
        }

        /// <summary>
        /// Gets a delegate allowing to update an app.
        /// </summary>
        /// <returns>Update app delegate.</returns>
        public UpdateAppDelegate GetDelegate()
        {
            // Returns a method group bound to this instance, so the delegate keeps the instance
            // and its dependencies alive.
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory whose service type is UpdateAppDelegate. Under Autofac's default
        /// lifetime, each resolve constructs a new UpdateApp from the resolved dependencies and
        /// hands back only its delegate.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var component = new UpdateApp(context.Resolve<DoesAppRootDirExistDelegate>(),
                    context.Resolve<IsAppRemoteLicenseSecretRequiredDelegate>(),
                    context.Resolve<IsAppRemoteAuthTokenRequiredDelegate>(),
                    context.Resolve<IsAppRemotePasswordRequiredDelegate>(),
                    context.Resolve<GetAppLicenseKeyDelegate>(),
                    context.Resolve<GetAppPasswordDelegate>(),
                    context.Resolve<SetAppPasswordDelegate>(),
                    context.Resolve<ValidateAndSaveAppLicenseKeyDelegate>(),
                    context.Resolve<RestoreAppDelegate>(),
                    context.Resolve<GetUpdateStrategyDelegate>(),
                    context.Resolve<GetAppInstalledVersionIdDelegate>(),
                    context.Resolve<SetAppInstalledVersionIdDelegate>(),
                    context.Resolve<SetAppSecretDelegate>(),
                    context.Resolve<SetAppLastInstalledVersionIdDelegate>(),
                    context.Resolve<UpdateAppFilesDelegate>(),
                    context.Resolve<CreateAppDirsDelegate>(),
                    context.Resolve<DeleteRedundantAppEntriesDelegate>(),
                    context.Resolve<WriteAppMetaDataCacheDelegate>(),
                    context.Resolve<UpdateAppStartInfoDelegate>(),
                    context.Resolve<AddExecutableRightsToAppFilesDelegate>(),
                    context.Resolve<GetAppRemoteActionsInfoDelegate>(),
                    context.Resolve<ExecuteAppActionDelegate>(),
                    context.Resolve<IApiConnection>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return component.GetDelegate();
            });
        }

        /// <summary>
        /// Each wrapper builds a LogMessage with a fixed type and passes the optional exception
        /// through to Log.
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

        /// <summary>
        /// The public entry point behind UpdateAppDelegate. It validates arguments, runs Execute
        /// and routes typed failures to handlers. It returns null both on success and when a
        /// handler takes a failure, and every handler may be null.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppRemote appRemote,
            AppVersionId appTargetVersionId,
            AppLicenseKey? appLicenseKey,
            AppPassword? appPassword,
            AppValidationMode appValidationMode,
            ReportProgressDelegate<UpdateAppProgress> reportProgress,
            CancellationToken cancellationToken,
            HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
            HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey,
            HandleExceptionDelegate<AppLicenseKeyRequired> onAppLicenseKeyRequired,
            HandleExceptionDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey,
            HandleExceptionDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey,
            HandleExceptionDelegate<InvalidAppPassword> onInvalidAppPassword, 
            HandleExceptionDelegate<AppRemoteNotFound> onAppRemoteNotFound,
            HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionDelegate<OutOfAppRootDirFreeSpace> onOutOfAppRootDirFreeSpace)
        {
            // The checks run before Execute, so a bad argument fails before any state is touched.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(appTargetVersionId, nameof(appTargetVersionId));
            Arg.IsValid(appLicenseKey, nameof(appLicenseKey));
            Arg.IsValid(appPassword, nameof(appPassword));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            // Catch clauses are tried in order and only the first match runs. If a handler throws,
            // that exception leaves the method directly, because sibling catch clauses, including
            // the final Exception clause, do not see it.
            try
            {
                Execute(
                    app,
                    appRemote,
                    appTargetVersionId,
                    appLicenseKey,
                    appPassword,
                    appValidationMode,
                    reportProgress,
                    cancellationToken
                );

                return null;
            }
            catch (AppRootDirDoesNotExist e)
            {
                // Each typed clause follows one rule. With no handler, throw; rethrows the
                // original exception with its stack trace. With a handler, the handler runs and
                // the method returns null as if the update had finished.
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }

                onAppRootDirDoesNotExist(e);
                return null;
            }
            catch (UnauthorizedAccessToAppRootDir e)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }

                onUnauthorizedAccessToAppRootDir(e);
                return null;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                onInvalidAppAuthKey(e);
                return null;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                onExpiredAppAuthKey(e);
                return null;
            }
            catch (AppLicenseKeyRequired e)
            {
                if (onAppLicenseKeyRequired == null)
                {
                    throw;
                }

                onAppLicenseKeyRequired(e);
                return null;
            }
            catch (InvalidAppLicenseKey e)
            {
                if (onInvalidAppLicenseKey == null)
                {
                    throw;
                }

                onInvalidAppLicenseKey(e);
                return null;
            }
            catch (BlockedAppLicenseKey e)
            {
                if (onBlockedAppLicenseKey == null)
                {
                    throw;
                }

                onBlockedAppLicenseKey(e);
                return null;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                onInvalidAppPassword(e);
                return null;
            }
            catch (AppRemoteNotFound e)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                onAppRemoteNotFound(e);
                return null;
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                onAppRemoteVersionNotFound(e);
                return null;
            }
            catch (OutOfAppRootDirFreeSpace e)
            {
                if (onOutOfAppRootDirFreeSpace == null)
                {
                    throw;
                }

                onOutOfAppRootDirFreeSpace(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown unchanged, not wrapped into
                // FunctionFatalError.
                LogInfo("UpdateApp has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An error that is already fatal from a called function is rethrown as is, so it
                // is not wrapped a second time.
                LogError("UpdateApp failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any exception not matched above is logged with its details and wrapped in
                // FunctionFatalError. This catch-all clause must stay last.
                LogError("UpdateApp finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }
    }
}
