/*
 * Updates an app to the newest version its remote reports, inside the same logging and failure
 * handling that the other update delegates use. Callers get an UpdateAppLatestDelegate from
 * GetDelegate or from the Autofac container. Calling it runs DelegateExecute, which checks and
 * traces the arguments, opens a log region and runs Execute. Execute asks the injected
 * GetAppRemoteLatestVersionId delegate for a version id and hands that id to the injected
 * UpdateApp delegate. A named failure goes to its handler when one is given and is rethrown
 * otherwise; cancellation passes through, and any other exception leaves as FunctionFatalError.
 */
using Autofac;
using System;
using System.Threading;
using TalteNo.Api;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Description of <see cref="UpdateAppLatestDelegate"/> delegate.
    /// </summary>
    public class UpdateAppLatest
    {
        /// <summary>
        /// The two steps run in a fixed order because the version id from the first call is the
        /// target passed to the second. Both calls get null for every handler argument, so nothing
        /// is handled here, and any exception they throw propagates to DelegateExecute's catch
        /// blocks.
        /// </summary>
        private void Execute(App app, AppRemote appRemote, AppLicenseKey? licenseKey, AppValidationMode validationMode, ReportProgressDelegate<UpdateAppProgress> reportProgress, CancellationToken cancellationToken)
        {

            var latestVersionId = GetAppRemoteLatestVersionId(appRemote, cancellationToken, null);

            // The null after licenseKey and the seven trailing nulls fill UpdateAppDelegate's
            // remaining parameters. Only licenseKey, validationMode, reportProgress and
            // cancellationToken are passed through from the caller.
            UpdateApp(app, appRemote, latestVersionId, licenseKey, null, validationMode, reportProgress, cancellationToken, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// These are injected steps that the constructor requires to be non-null, so Execute can
        /// call them without checks.
        /// </summary>
        public GetAppRemoteLatestVersionIdDelegate GetAppRemoteLatestVersionId { get; }
        public UpdateAppDelegate UpdateApp { get; }

        /// <summary>
        /// Every message built by the Log* helpers below goes through this delegate.
        /// </summary>
        public LogDelegate Log { get; }

        /// <summary>
        /// BeginLogRegion is called with true before Execute, and EndLogRegion with true on the
        /// success path and in every catch block. This closes the region whether Execute returns or
        /// throws.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public UpdateAppLatest(GetAppRemoteLatestVersionIdDelegate getAppRemoteLatestVersionId, UpdateAppDelegate updateApp, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {   
            Assert.IsNotNull(getAppRemoteLatestVersionId);
            Assert.IsNotNull(updateApp);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteLatestVersionId = getAppRemoteLatestVersionId;
            UpdateApp = updateApp;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Implements UpdateAppLatestDelegate. Every path that does not throw returns null, both on
        /// success and after a handler has run. A caller therefore tells outcomes apart only by
        /// which handler was called or which exception escaped.
        /// </summary>
        private object DelegateExecute(App app, AppRemote appRemote, AppLicenseKey? licenseKey, AppValidationMode validationMode, ReportProgressDelegate<UpdateAppProgress> reportProgress, CancellationToken cancellationToken, HandleExceptionDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey, HandleExceptionDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey, HandleExceptionDelegate<AppLicenseKeyRequired> onAppLicenseKeyRequired, HandleExceptionDelegate<Core.IO.OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<AppRemoteNotFound> onAppRemoteNotFound, HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(licenseKey, nameof(licenseKey));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            LogInfo("Executing UpdateAppLatest...");
            LogTrace(nameof(app) + " = " + app);
            LogTrace(nameof(appRemote) + " = " + appRemote);
            // The key itself is never written. A present key logs as "licenseKey = <hidden>", and
            // a missing one logs as "licenseKey = " because concatenating null adds nothing.
            LogTrace(nameof(licenseKey) + " = " + (licenseKey.HasValue ? "<hidden>" : null));
            LogTrace(nameof(validationMode) + " = " + validationMode);
            LogTrace(nameof(reportProgress) + " = " + reportProgress);
            LogTrace(nameof(cancellationToken) + " = " + cancellationToken);

            try
            {
                // If Execute throws, the EndLogRegion call below is skipped. That is why each
                // catch block calls EndLogRegion(true) itself before logging the outcome.
                BeginLogRegion(true);
                Execute(app, appRemote, licenseKey, validationMode, reportProgress, cancellationToken);
                EndLogRegion(true);
                
                LogInfo("UpdateAppLatest finished: success.");

                return null;
            }
            catch (Core.IO.UnauthorizedAccess e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppLatest finished: UnauthorizedAccess.");

                // A null handler means the caller chose not to handle this failure, so the
                // original exception is rethrown with its stack intact. The same pattern repeats
                // for each named failure below.
                if(onUnauthorizedAccess == null)
                    {
                        throw;
                    }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (BlockedAppLicenseKey e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppLatest finished: BlockedAppLicenseKey.");

                if(onBlockedAppLicenseKey == null)
                    {
                        throw;
                    }

                onBlockedAppLicenseKey(e);

                return null;
            }
            catch (InvalidAppLicenseKey e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppLatest finished: InvalidAppLicenseKey.");

                if(onInvalidAppLicenseKey == null)
                    {
                        throw;
                    }

                onInvalidAppLicenseKey(e);

                return null;
            }
            catch (AppLicenseKeyRequired e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppLatest finished: AppLicenseKeyRequired.");

                if(onAppLicenseKeyRequired == null)
                    {
                        throw;
                    }

                onAppLicenseKeyRequired(e);

                return null;
            }
            catch (Core.IO.OutOfFreeDiskSpace e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppLatest finished: OutOfFreeDiskSpace.");

                if(onOutOfFreeDiskSpace == null)
                    {
                        throw;
                    }

                onOutOfFreeDiskSpace(e);

                return null;
            }
            catch (AppRemoteNotFound e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppLatest finished: AppRemoteNotFound.");

                if(onAppRemoteNotFound == null)
                    {
                        throw;
                    }

                onAppRemoteNotFound(e);

                return null;
            }
            catch (AppRemoteVersionNotFound e)
            {
                EndLogRegion(true);

                LogInfo("UpdateAppLatest finished: AppRemoteVersionNotFound.");

                if(onAppRemoteVersionNotFound == null)
                    {
                        throw;
                    }

                onAppRemoteVersionNotFound(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged. Its catch must stay above the final
                // Exception block, or cancellation would be wrapped as FunctionFatalError.
                EndLogRegion(true);

                LogInfo("UpdateAppLatest has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // This is already a fatal error from a called function, so it is rethrown as it is
                // rather than wrapped a second time.
                EndLogRegion(true);

                LogError("UpdateAppLatest failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                // Anything not matched above is logged with its exception and then wrapped, so
                // callers see a single fatal type for unexpected failures.
                EndLogRegion(true);

                LogError("UpdateAppLatest finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }
        
        /// <summary>
        /// The method group conversion binds DelegateExecute to this instance, so the returned
        /// delegate keeps the instance and its injected dependencies reachable.
        /// </summary>
        public UpdateAppLatestDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Autofac registers the lambda's return type, UpdateAppLatestDelegate, so consumers
        /// resolve the delegate rather than the class. With Autofac's default lifetime, each
        /// resolution builds a new instance from the five resolved dependencies, and these must be
        /// registered or resolution fails.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                context =>
                    new UpdateAppLatest(
                            context.Resolve<GetAppRemoteLatestVersionIdDelegate>(),
                            context.Resolve<UpdateAppDelegate>(),
                            context.Resolve<LogDelegate>(),
                            context.Resolve<BeginLogRegionDelegate>(),
                            context.Resolve<EndLogRegionDelegate>())
                        .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and an optional exception in a LogMessage at one fixed
        /// level and passes it to the injected Log delegate.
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

    /// <summary>
    /// Represents a function that outputs expected result "success" or following failures: UnauthorizedAccess, BlockedAppLicenseKey, InvalidAppLicenseKey, AppLicenseKeyRequired, OutOfFreeDiskSpace, AppRemoteNotFound, AppRemoteVersionNotFound. 
    /// </summary>
    /// <param name="app">A application for which should be obtain a latest version.</param>
    /// <param name="appRemote">A remote used to obtain a latest app version information.</param>
    /// <param name="licenseKey">A app's license key. Can be null.</param>
    /// <param name="validationMode">A validation mode used to verify update's content after the it finished.</param>
    /// <param name="reportProgress">A progress report delegate.</param>
    /// <param name="cancellationToken">A cancellation token used to cancel the function in progress.</param>
    /// <param name="onUnauthorizedAccess">A handler for UnauthorizedAccess exception.</param>
    /// <param name="onBlockedAppLicenseKey">A handler for BlockedAppLicenseKey exception.</param>
    /// <param name="onInvalidAppLicenseKey">A handler for InvalidAppLicenseKey exception.</param>
    /// <param name="onAppLicenseKeyRequired">A handler for AppLicenseKeyRequired exception.</param>
    /// <param name="onOutOfFreeDiskSpace">A handler for OutOfFreeDiskSpace exception.</param>
    /// <param name="onAppRemoteNotFound">A handler for AppRemoteNotFound exception.</param>
    /// <param name="onAppRemoteVersionNotFound">A handler for AppRemoteVersionNotFound exception.</param>
    public delegate object UpdateAppLatestDelegate(App app, AppRemote appRemote, AppLicenseKey? licenseKey, 
        AppValidationMode validationMode, ReportProgressDelegate<UpdateAppProgress> reportProgress, CancellationToken cancellationToken, HandleExceptionDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey, HandleExceptionDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey, HandleExceptionDelegate<AppLicenseKeyRequired> onAppLicenseKeyRequired, HandleExceptionDelegate<Core.IO.OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<AppRemoteNotFound> onAppRemoteNotFound, HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound);
}
