/*
 * Defines a progress snapshot type and three operation classes for app updating: refreshing an
 * app's start info, saving a validated license key, and validating a key against a keys API.
 * UpdateAppProgress is an immutable value of package and file byte counts; a change is made by
 * building a new value. Each class takes its collaborators as constructor arguments and exposes
 * its private DelegateExecute as a typed delegate through GetDelegate. RegisterInContainer lets
 * Autofac build that delegate. DelegateExecute checks arguments, runs Execute, and sends expected
 * exceptions to optional caller handlers, rethrowing when no handler is given. Cancellations are
 * logged and rethrown, and any other unexpected exception is logged and wrapped in
 * FunctionFatalError.
 */
using Autofac;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Snapshot of update progress as byte counts for packages and for files. Each has processed,
    /// total and per-second figures, and packages also have an optional count for the current file.
    /// Every property is get-only, so a new figure means a new value built through a Modify method.
    /// </summary>
    public struct UpdateAppProgress : TalteNo.Core.CSharp.IValidatedStruct
    {
        /// <summary>
        /// Cross-field check run by the constructor: null means the values are accepted, and any
        /// other string is thrown as ValidationFailed. As written it returns null for every input,
        /// so only the per-argument checks can reject a value.
        /// </summary>
        public static string Validate(TalteNo.Core.IO.BytesCount? packagesCurrentFileProcessedBytesCount, TalteNo.Core.IO.BytesCount packagesProcessedBytesCount,
                                      TalteNo.Core.IO.BytesCount packagesTotalBytesCount, TalteNo.Core.IO.BytesCount packagesProcessedBytesCountPerSecond,
                                      TalteNo.Core.IO.BytesCount filesProcessedBytesCount, TalteNo.Core.IO.BytesCount filesTotalBytesCount,
                                      TalteNo.Core.IO.BytesCount filesProcessedBytesCountPerSecond)
        {
            return null;
        }

        /// <summary>
        /// The only nullable figure; when it is null, ToString prints nothing after its equals
        /// sign.
        /// </summary>
        public TalteNo.Core.IO.BytesCount? PackagesCurrentFileProcessedBytesCount { get; }

        public TalteNo.Core.IO.BytesCount PackagesProcessedBytesCount { get; }

        public TalteNo.Core.IO.BytesCount PackagesTotalBytesCount { get; }

        public TalteNo.Core.IO.BytesCount PackagesProcessedBytesCountPerSecond { get; }

        public TalteNo.Core.IO.BytesCount FilesProcessedBytesCount { get; }

        public TalteNo.Core.IO.BytesCount FilesTotalBytesCount { get; }

        public TalteNo.Core.IO.BytesCount FilesProcessedBytesCountPerSecond { get; }


        /// <summary>
        /// Set to true only at the end of the constructor, so default(UpdateAppProgress), which
        /// skips the constructor, reports false.
        /// </summary>
        public bool IsValid { get; }

        public UpdateAppProgress(TalteNo.Core.IO.BytesCount? packagesCurrentFileProcessedBytesCount, TalteNo.Core.IO.BytesCount packagesProcessedBytesCount,
                                 TalteNo.Core.IO.BytesCount packagesTotalBytesCount, TalteNo.Core.IO.BytesCount packagesProcessedBytesCountPerSecond,
                                 TalteNo.Core.IO.BytesCount filesProcessedBytesCount, TalteNo.Core.IO.BytesCount filesTotalBytesCount,
                                 TalteNo.Core.IO.BytesCount filesProcessedBytesCountPerSecond)
        {
            // Per-argument checks run first, then the combined Validate, and only after both pass
            // are the properties assigned.
            TalteNo.Core.CSharp.Arg.IsValid(packagesCurrentFileProcessedBytesCount, nameof(packagesCurrentFileProcessedBytesCount));
            TalteNo.Core.CSharp.Arg.IsValid(packagesProcessedBytesCount, nameof(packagesProcessedBytesCount));
            TalteNo.Core.CSharp.Arg.IsValid(packagesTotalBytesCount, nameof(packagesTotalBytesCount));
            TalteNo.Core.CSharp.Arg.IsValid(packagesProcessedBytesCountPerSecond, nameof(packagesProcessedBytesCountPerSecond));
            TalteNo.Core.CSharp.Arg.IsValid(filesProcessedBytesCount, nameof(filesProcessedBytesCount));
            TalteNo.Core.CSharp.Arg.IsValid(filesTotalBytesCount, nameof(filesTotalBytesCount));
            TalteNo.Core.CSharp.Arg.IsValid(filesProcessedBytesCountPerSecond, nameof(filesProcessedBytesCountPerSecond));


            var validationMessage = Validate(packagesCurrentFileProcessedBytesCount, packagesProcessedBytesCount, 
                                             packagesTotalBytesCount, packagesProcessedBytesCountPerSecond, 
                                             filesProcessedBytesCount, filesTotalBytesCount, filesProcessedBytesCountPerSecond);
            // A non-null message aborts construction by throwing, so no partly filled value is
            // ever returned from this constructor.
            if (validationMessage != null)
            {
                throw new TalteNo.Core.CSharp.ValidationFailed(validationMessage);
            }

            PackagesCurrentFileProcessedBytesCount = packagesCurrentFileProcessedBytesCount;
            PackagesProcessedBytesCount = packagesProcessedBytesCount;
            PackagesTotalBytesCount = packagesTotalBytesCount;
            PackagesProcessedBytesCountPerSecond = packagesProcessedBytesCountPerSecond;
            FilesProcessedBytesCount = filesProcessedBytesCount;
            FilesTotalBytesCount = filesTotalBytesCount;
            FilesProcessedBytesCountPerSecond = filesProcessedBytesCountPerSecond;

            IsValid = true;
        }

        /// <summary>
        /// Each Modify method copies the six other properties into a new value through the
        /// constructor, so every change is validated again and the original stays as it was. For
        /// example, p.ModifyFilesTotalBytesCount(x) gives a value equal to p except for
        /// FilesTotalBytesCount.
        /// </summary>
        public UpdateAppProgress ModifyPackagesCurrentFileProcessedBytesCount(TalteNo.Core.IO.BytesCount? newPackagesCurrentFileProcessedBytesCount)
        {
            return new UpdateAppProgress(newPackagesCurrentFileProcessedBytesCount, PackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        public UpdateAppProgress ModifyPackagesProcessedBytesCount(TalteNo.Core.IO.BytesCount newPackagesProcessedBytesCount)
        {
            return new UpdateAppProgress(PackagesCurrentFileProcessedBytesCount, newPackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        public UpdateAppProgress ModifyPackagesTotalBytesCount(TalteNo.Core.IO.BytesCount newPackagesTotalBytesCount)
        {
            return new UpdateAppProgress(PackagesCurrentFileProcessedBytesCount, PackagesProcessedBytesCount, newPackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        public UpdateAppProgress ModifyPackagesProcessedBytesCountPerSecond(TalteNo.Core.IO.BytesCount newPackagesProcessedBytesCountPerSecond)
        {
            return new UpdateAppProgress(PackagesCurrentFileProcessedBytesCount, PackagesProcessedBytesCount, PackagesTotalBytesCount, newPackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        public UpdateAppProgress ModifyFilesProcessedBytesCount(TalteNo.Core.IO.BytesCount newFilesProcessedBytesCount)
        {
            return new UpdateAppProgress(PackagesCurrentFileProcessedBytesCount, PackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, newFilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        public UpdateAppProgress ModifyFilesTotalBytesCount(TalteNo.Core.IO.BytesCount newFilesTotalBytesCount)
        {
            return new UpdateAppProgress(PackagesCurrentFileProcessedBytesCount, PackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, newFilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        public UpdateAppProgress ModifyFilesProcessedBytesCountPerSecond(TalteNo.Core.IO.BytesCount newFilesProcessedBytesCountPerSecond)
        {
            return new UpdateAppProgress(PackagesCurrentFileProcessedBytesCount, PackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, newFilesProcessedBytesCountPerSecond);
        }


        /// <summary>
        /// Builds a brace-wrapped list of quoted property names and their values, such as
        /// {"PackagesCurrentFileProcessedBytesCount" = , "PackagesProcessedBytesCount" = ...}. A
        /// null current-file count leaves its value empty.
        /// </summary>
        public override string ToString()
        {
            return "{" + $"\"{nameof(PackagesCurrentFileProcessedBytesCount)}\" = {PackagesCurrentFileProcessedBytesCount}, \"{nameof(PackagesProcessedBytesCount)}\" = {PackagesProcessedBytesCount}, \"{nameof(PackagesTotalBytesCount)}\" = {PackagesTotalBytesCount}, \"{nameof(PackagesProcessedBytesCountPerSecond)}\" = {PackagesProcessedBytesCountPerSecond}, \"{nameof(FilesProcessedBytesCount)}\" = {FilesProcessedBytesCount}, \"{nameof(FilesTotalBytesCount)}\" = {FilesTotalBytesCount}, \"{nameof(FilesProcessedBytesCountPerSecond)}\" = {FilesProcessedBytesCountPerSecond}" + "}";
        }
    }
}
namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Fetches the start info of a chosen remote version and sets it on the local app. Callers use
    /// it through the delegate from GetDelegate, not through the class.
    /// </summary>
    public class UpdateAppStartInfo
    {
        /// <summary>
        /// Two steps in fixed order: read from the remote for context.TargetVersionId, then write
        /// to context.App. SetAppStartInfo runs only if the fetch returned, so a failed or
        /// cancelled fetch leaves the app untouched.
        /// </summary>
        private void Execute(UpdateAppContext context, System.Threading.CancellationToken cancellationToken)
        {
            var appStartInfo = GetAppRemoteStartInfo.Invoke(context.AppRemote, context.TargetVersionId, cancellationToken);
            SetAppStartInfo.Invoke(context.App, appStartInfo);
        }

        public TalteNo.Apps.Remote.GetAppRemoteStartInfoDelegate GetAppRemoteStartInfo { get; }

        public SetAppStartInfoDelegate SetAppStartInfo { get; }

        public TalteNo.Core.CSharp.LogDelegate Log { get; }

        public TalteNo.Core.CSharp.BeginLogRegionDelegate BeginLogRegion { get; }

        public TalteNo.Core.CSharp.EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Each dependency must be non-null. They are stored in get-only properties, so an instance
        /// keeps the same collaborators for its whole life.
        /// </summary>
        public UpdateAppStartInfo(TalteNo.Apps.Remote.GetAppRemoteStartInfoDelegate getAppRemoteStartInfo, SetAppStartInfoDelegate setAppStartInfo, TalteNo.Core.CSharp.LogDelegate log, TalteNo.Core.CSharp.BeginLogRegionDelegate beginLogRegion, TalteNo.Core.CSharp.EndLogRegionDelegate endLogRegion)
        {
            TalteNo.Core.CSharp.Assert.IsNotNull(getAppRemoteStartInfo);
            TalteNo.Core.CSharp.Assert.IsNotNull(setAppStartInfo);
            TalteNo.Core.CSharp.Assert.IsNotNull(log);
            TalteNo.Core.CSharp.Assert.IsNotNull(beginLogRegion);
            TalteNo.Core.CSharp.Assert.IsNotNull(endLogRegion);

            GetAppRemoteStartInfo = getAppRemoteStartInfo;
            SetAppStartInfo = setAppStartInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Wraps Execute with error routing. UnauthorizedAccess and AppRemoteVersionNotFound go to
        /// the matching handler, or are rethrown when that handler is null. The return value is
        /// null on every path that returns.
        /// </summary>
        private object? DelegateExecute(UpdateAppContext context, System.Threading.CancellationToken cancellationToken, TalteNo.Core.CSharp.HandleExceptionDelegate<TalteNo.Core.IO.UnauthorizedAccess>? onUnauthorizedAccess, TalteNo.Core.CSharp.HandleExceptionDelegate<TalteNo.Apps.Remote.AppRemoteVersionNotFound>? onAppRemoteVersionNotFound)
        {
            // The context is checked before the try, so a rejected argument is not logged or
            // wrapped by the catches below.
            TalteNo.Core.CSharp.Arg.IsValid(context, nameof(context));

            try
            {
                Execute(context, cancellationToken);
                return null;
            }
            catch (TalteNo.Core.IO.UnauthorizedAccess e)
            {
                // With no handler the original exception is rethrown unchanged. With a handler the
                // exception counts as handled and the call returns normally.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    onUnauthorizedAccess.Invoke(e);
                    return null;
                }
            }
            catch (TalteNo.Apps.Remote.AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }
                else
                {
                    onAppRemoteVersionNotFound.Invoke(e);
                    return null;
                }
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation is logged at Info and rethrown as is, so callers still see
                // OperationCanceledException.
                LogInfo("UpdateAppStartInfo has been cancelled.");
                throw;
            }
            catch (TalteNo.Core.CSharp.FunctionFatalError)
            {
                // A FunctionFatalError from a collaborator is logged and rethrown as is. This
                // clause must stay before the general catch, or the error would be wrapped a
                // second time.
                LogError("UpdateAppStartInfo failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                LogError("UpdateAppStartInfo finished with fatal error.", exception);
                // Any other exception, for example an IOException, is logged with its details and
                // becomes a FunctionFatalError holding the original as its cause.
                throw new TalteNo.Core.CSharp.FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The method group becomes a delegate bound to this instance, so the delegate keeps the
        /// instance and its dependencies alive.
        /// </summary>
        public UpdateAppStartInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory that resolves the five dependencies from the container and returns
        /// the delegate, not the class. Resolving UpdateAppStartInfoDelegate therefore builds a new
        /// instance under Autofac's default per-dependency lifetime.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register((context) =>
            {
                return new UpdateAppStartInfo(context.Resolve<TalteNo.Apps.Remote.GetAppRemoteStartInfoDelegate>(), context.Resolve<SetAppStartInfoDelegate>(), context.Resolve<TalteNo.Core.CSharp.LogDelegate>(), context.Resolve<TalteNo.Core.CSharp.BeginLogRegionDelegate>(), context.Resolve<TalteNo.Core.CSharp.EndLogRegionDelegate>()).GetDelegate();
            });
        }

        /// <summary>
        /// The four log helpers differ only in the LogMessageType they give to Log. The exception
        /// argument is optional and passed through as is.
        /// </summary>
        private void LogTrace(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Info, exception));
        }

        private void LogWarning(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Error, exception));
        }
    }
}
namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Validates a license key for an app and, if validation succeeds, stores the key with its
    /// secret on the app and writes the app's metadata cache.
    /// </summary>
    public class ValidateAndSaveAppLicenseKey
    {
        /// <summary>
        /// Order matters here. Validation runs first, so a rejected key throws before anything is
        /// stored. WriteAppMetaDataCache runs after SetAppLicenseKeyAndSecret, so the cache is
        /// written from the app after the new key and secret are set.
        /// </summary>
        private AppLicenseSecret Execute(App app, AppSecret appSecret, AppLicenseKey licenseKey, System.Threading.CancellationToken cancellationToken)
        {
            AppLicenseSecret licenseSecret = ValidateAppLicenseKeyB.Invoke(app, appSecret, licenseKey, cancellationToken);

            SetAppLicenseKeyAndSecret.Invoke(app, licenseKey, licenseSecret);
            // If this call throws, SetAppLicenseKeyAndSecret has already run, and the exception
            // reaches the catches in DelegateExecute.
            WriteAppMetaDataCache.Invoke(app);

            return licenseSecret;
        }

        public ValidateAppLicenseKeyBDelegate ValidateAppLicenseKeyB { get; }

        public SetAppLicenseKeyAndSecretDelegate SetAppLicenseKeyAndSecret { get; }

        public WriteAppMetaDataCacheDelegate WriteAppMetaDataCache { get; }

        public TalteNo.Core.CSharp.LogDelegate Log { get; }

        public TalteNo.Core.CSharp.BeginLogRegionDelegate BeginLogRegion { get; }

        public TalteNo.Core.CSharp.EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All six dependencies are checked for null before any is stored.
        /// </summary>
        public ValidateAndSaveAppLicenseKey(ValidateAppLicenseKeyBDelegate validateAppLicenseKeyB, SetAppLicenseKeyAndSecretDelegate setAppLicenseKeyAndSecret, WriteAppMetaDataCacheDelegate writeAppMetaDataCache, TalteNo.Core.CSharp.LogDelegate log, TalteNo.Core.CSharp.BeginLogRegionDelegate beginLogRegion, TalteNo.Core.CSharp.EndLogRegionDelegate endLogRegion)
        {
            TalteNo.Core.CSharp.Assert.IsNotNull(validateAppLicenseKeyB);
            TalteNo.Core.CSharp.Assert.IsNotNull(setAppLicenseKeyAndSecret);
            TalteNo.Core.CSharp.Assert.IsNotNull(writeAppMetaDataCache);
            TalteNo.Core.CSharp.Assert.IsNotNull(log);
            TalteNo.Core.CSharp.Assert.IsNotNull(beginLogRegion);
            TalteNo.Core.CSharp.Assert.IsNotNull(endLogRegion);

            ValidateAppLicenseKeyB = validateAppLicenseKeyB;
            SetAppLicenseKeyAndSecret = setAppLicenseKeyAndSecret;
            WriteAppMetaDataCache = writeAppMetaDataCache;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Three expected exceptions can each be turned into a return value by a caller handler:
        /// BlockedAppLicenseKey, InvalidAppLicenseKey and UnauthorizedAccess. Without the matching
        /// handler they are rethrown.
        /// </summary>
        private AppLicenseSecret DelegateExecute(App app, AppSecret appSecret, AppLicenseKey licenseKey, System.Threading.CancellationToken cancellationToken, TalteNo.Core.CSharp.HandleExceptionAndReturnDelegate<BlockedAppLicenseKey>? onBlockedAppLicenseKey, TalteNo.Core.CSharp.HandleExceptionAndReturnDelegate<InvalidAppLicenseKey>? onInvalidAppLicenseKey, TalteNo.Core.CSharp.HandleExceptionAndReturnDelegate<TalteNo.Core.IO.UnauthorizedAccess>? onUnauthorizedAccess)
        {
            // The app is only checked for null, while the secret and key go through the validity
            // check of their own types.
            TalteNo.Core.CSharp.Arg.IsNotNull(app, nameof(app));
            TalteNo.Core.CSharp.Arg.IsValid(appSecret, nameof(appSecret));
            TalteNo.Core.CSharp.Arg.IsValid(licenseKey, nameof(licenseKey));

            try
            {
                return Execute(app, appSecret, licenseKey, cancellationToken);
            }
            catch (BlockedAppLicenseKey e)
            {
                if (onBlockedAppLicenseKey == null)
                {
                    throw;
                }
                else
                {
                    // The handler's result is cast to AppLicenseSecret?, and a null result becomes
                    // default(AppLicenseSecret). An exception thrown here, including a failed
                    // cast, leaves the method without the logging in the later catch clauses,
                    // since sibling catch clauses don't cover it.
                    return (AppLicenseSecret?)onBlockedAppLicenseKey.Invoke(e) ?? default(AppLicenseSecret);
                }
            }
            catch (InvalidAppLicenseKey e)
            {
                if (onInvalidAppLicenseKey == null)
                {
                    throw;
                }
                else
                {
                    return (AppLicenseSecret?)onInvalidAppLicenseKey.Invoke(e) ?? default(AppLicenseSecret);
                }
            }
            catch (TalteNo.Core.IO.UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    return (AppLicenseSecret?)onUnauthorizedAccess.Invoke(e) ?? default(AppLicenseSecret);
                }
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("ValidateAndSaveAppLicenseKey has been cancelled.");
                throw;
            }
            catch (TalteNo.Core.CSharp.FunctionFatalError)
            {
                // Kept before the general catch so an error already reported as fatal passes
                // through unwrapped.
                LogError("ValidateAndSaveAppLicenseKey failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                LogError("ValidateAndSaveAppLicenseKey finished with fatal error.", exception);
                // Unexpected failures from any of the three steps end here, are logged with
                // details, and are wrapped in FunctionFatalError.
                throw new TalteNo.Core.CSharp.FunctionFatalError(exception);
            }
        }

        public ValidateAndSaveAppLicenseKeyDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Resolving ValidateAndSaveAppLicenseKeyDelegate builds this class from the container, and
        /// with it a ValidateAppLicenseKeyBDelegate registration, and returns only its bound
        /// delegate.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register((context) =>
            {
                return new ValidateAndSaveAppLicenseKey(context.Resolve<ValidateAppLicenseKeyBDelegate>(), context.Resolve<SetAppLicenseKeyAndSecretDelegate>(), context.Resolve<WriteAppMetaDataCacheDelegate>(), context.Resolve<TalteNo.Core.CSharp.LogDelegate>(), context.Resolve<TalteNo.Core.CSharp.BeginLogRegionDelegate>(), context.Resolve<TalteNo.Core.CSharp.EndLogRegionDelegate>()).GetDelegate();
            });
        }

        /// <summary>
        /// Same level-specific wrappers around Log as in the other classes.
        /// </summary>
        private void LogTrace(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Info, exception));
        }

        private void LogWarning(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Error, exception));
        }
    }
}
namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Asks the keys API about a license key and returns the key secret from the reply. It maps the
    /// HTTP status of a failed call onto license exceptions.
    /// </summary>
    public class ValidateAppLicenseKeyA
    {
        /// <summary>
        /// The API call is wrapped in TempApiUtils.MakeApiCall, which gives the lambda a timeout.
        /// The key and app secret are sent as strings, and lastLicenseSecret?.Value sends null when
        /// there is no earlier secret.
        /// </summary>
        private AppLicenseSecret Execute(AppSecret appSecret, AppLicenseKey licenseKey, AppLicenseSecret? lastLicenseSecret, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                TalteNo.Api.Models.Keys.LicenseKey licenseKeyInfo = TempApiUtils.MakeApiCall(timeout => KeysApiConnection.GetKeyInfo((string)licenseKey, (string)appSecret, lastLicenseSecret?.Value, timeout, cancellationToken));
                // A reply without KeySecret fails this assertion instead of producing an
                // AppLicenseSecret with no value.
                TalteNo.Core.CSharp.Assert.IsNotNull(licenseKeyInfo.KeySecret);
                return new AppLicenseSecret(licenseKeyInfo.KeySecret);
            }
            catch (TalteNo.Api.ApiResponseException exception)
            {
                // Status 404 (Not Found) means the key is unknown, and 410 (Gone) means it is
                // blocked. DelegateExecute can hand both to the caller's handlers.
                if (exception.StatusCode == 404)
                {
                    throw new InvalidAppLicenseKey(licenseKey);
                }
                else if (exception.StatusCode == 410)
                {
                    throw new BlockedAppLicenseKey(licenseKey);
                }
                else
                {
                    // Any other status is rewrapped so it passes no license handler and falls to
                    // the general catches in DelegateExecute. Exceptions that are not
                    // ApiResponseException are not caught here and propagate as they are.
                    throw new TalteNo.Core.CSharp.UnpredictedException(exception);
                }
            }
        }

        public TalteNo.Api.IKeysApiConnection KeysApiConnection { get; }

        public TalteNo.Core.CSharp.LogDelegate Log { get; }

        public TalteNo.Core.CSharp.BeginLogRegionDelegate BeginLogRegion { get; }

        public TalteNo.Core.CSharp.EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// The API connection and all three log delegates must be non-null.
        /// </summary>
        public ValidateAppLicenseKeyA(TalteNo.Api.IKeysApiConnection keysApiConnection, TalteNo.Core.CSharp.LogDelegate log, TalteNo.Core.CSharp.BeginLogRegionDelegate beginLogRegion, TalteNo.Core.CSharp.EndLogRegionDelegate endLogRegion)
        {
            TalteNo.Core.CSharp.Assert.IsNotNull(keysApiConnection);
            TalteNo.Core.CSharp.Assert.IsNotNull(log);
            TalteNo.Core.CSharp.Assert.IsNotNull(beginLogRegion);
            TalteNo.Core.CSharp.Assert.IsNotNull(endLogRegion);

            KeysApiConnection = keysApiConnection;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Runs Execute with the standard routing. Blocked and invalid keys can be turned into a
        /// return value by optional handlers, and everything else follows the cancel, fatal and
        /// wrap rules of the other classes.
        /// </summary>
        private AppLicenseSecret DelegateExecute(AppSecret appSecret, AppLicenseKey licenseKey, AppLicenseSecret? lastLicenseSecret, System.Threading.CancellationToken cancellationToken, TalteNo.Core.CSharp.HandleExceptionAndReturnDelegate<BlockedAppLicenseKey>? onBlockedAppLicenseKey, TalteNo.Core.CSharp.HandleExceptionAndReturnDelegate<InvalidAppLicenseKey>? onInvalidAppLicenseKey)
        {
            TalteNo.Core.CSharp.Arg.IsValid(appSecret, nameof(appSecret));
            TalteNo.Core.CSharp.Arg.IsValid(licenseKey, nameof(licenseKey));
            // lastLicenseSecret is checked like the required arguments, though it is nullable and
            // Execute accepts null for it.
            TalteNo.Core.CSharp.Arg.IsValid(lastLicenseSecret, nameof(lastLicenseSecret));

            try
            {
                return Execute(appSecret, licenseKey, lastLicenseSecret, cancellationToken);
            }
            catch (BlockedAppLicenseKey e)
            {
                if (onBlockedAppLicenseKey == null)
                {
                    throw;
                }
                else
                {
                    // A null handler result becomes default(AppLicenseSecret). With no handler,
                    // the license exception is rethrown to the caller.
                    return (AppLicenseSecret?)onBlockedAppLicenseKey.Invoke(e) ?? default(AppLicenseSecret);
                }
            }
            catch (InvalidAppLicenseKey e)
            {
                if (onInvalidAppLicenseKey == null)
                {
                    throw;
                }
                else
                {
                    return (AppLicenseSecret?)onInvalidAppLicenseKey.Invoke(e) ?? default(AppLicenseSecret);
                }
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation of the API call is logged and rethrown unchanged.
                LogInfo("ValidateAppLicenseKeyA has been cancelled.");
                throw;
            }
            catch (TalteNo.Core.CSharp.FunctionFatalError)
            {
                LogError("ValidateAppLicenseKeyA failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                // The UnpredictedException made for unexpected HTTP statuses reaches this point
                // too, unless it is a FunctionFatalError, and ends up wrapped with its cause.
                LogError("ValidateAppLicenseKeyA finished with fatal error.", exception);
                throw new TalteNo.Core.CSharp.FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The delegate keeps this instance, and so its KeysApiConnection, alive for as long as
        /// callers hold it.
        /// </summary>
        public ValidateAppLicenseKeyADelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Builds a new instance with a resolved IKeysApiConnection each time
        /// ValidateAppLicenseKeyADelegate is resolved.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register((context) =>
            {
                return new ValidateAppLicenseKeyA(context.Resolve<TalteNo.Api.IKeysApiConnection>(), context.Resolve<TalteNo.Core.CSharp.LogDelegate>(), context.Resolve<TalteNo.Core.CSharp.BeginLogRegionDelegate>(), context.Resolve<TalteNo.Core.CSharp.EndLogRegionDelegate>()).GetDelegate();
            });
        }

        /// <summary>
        /// Each helper builds a LogMessage with a fixed level and gives it to Log, so the logging
        /// sink chosen by the container decides where messages go.
        /// </summary>
        private void LogTrace(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Info, exception));
        }

        private void LogWarning(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception? exception = null)
        {
            Log.Invoke(new TalteNo.Core.CSharp.LogMessage(message, TalteNo.Core.CSharp.LogMessageType.Error, exception));
        }
    }
}
