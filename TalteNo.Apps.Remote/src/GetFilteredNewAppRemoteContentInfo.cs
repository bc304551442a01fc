/*
 * Gets content info for a remote app version through one injected function and hands it, with a
 * list of data files, to a second injected function whose result is returned. Execute chains the
 * two calls: GetAppRemoteContentInfo with the remote, version, optional license secret and
 * password, then GetFilteredNewAppRemotePackageInfoB on that result. DelegateExecute checks
 * arguments, lets the caller handle four domain errors through optional callbacks, and logs and
 * wraps other failures. RegisterInContainer builds the instance from Autofac and registers the
 * delegate from GetDelegate.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using System.Threading;
    using System.Linq;
    using TalteNo.Api;
    using TalteNo.Network;
    using TalteNo.Core.CSharp;

    public class GetFilteredNewAppRemoteContentInfo
    {
        private AppRemotePackageInfo Execute(
            AppRemote appRemote,
            AppVersionId versionId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            ImmutableArray<AppPath> dataFiles,
            CancellationToken cancellationToken)
        {
            // Only this call receives the cancellation token; the second call below is made
            // without it.
            var from = GetAppRemoteContentInfo(appRemote, versionId, licenseSecret, password, cancellationToken);

            // dataFiles goes in as the second argument and an empty list as the third, so nothing
            // is passed for that parameter.
            return GetFilteredNewAppRemotePackageInfoB(from, dataFiles, ImmutableArray<AppPath>.Empty);
        }

        public GetAppRemoteContentInfoDelegate GetAppRemoteContentInfo { get; }
        public GetFilteredNewAppRemotePackageInfoBDelegate GetFilteredNewAppRemotePackageInfoB { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemoteContentInfo(
            GetAppRemoteContentInfoDelegate getAppRemoteContentInfo, 
            GetFilteredNewAppRemotePackageInfoBDelegate getFilteredNewAppRemotePackageInfoB, 
            LogDelegate log, 
            BeginLogRegionDelegate beginLogRegion, 
            EndLogRegionDelegate endLogRegion)
        {
            // All five dependencies are asserted non-null at construction, so Execute and the log
            // helpers call them without further checks.
            Assert.IsNotNull(getAppRemoteContentInfo);
            Assert.IsNotNull(getFilteredNewAppRemotePackageInfoB);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteContentInfo = getAppRemoteContentInfo;
            GetFilteredNewAppRemotePackageInfoB = getFilteredNewAppRemotePackageInfoB;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppRemotePackageInfo DelegateExecute(
            AppRemote appRemote,
            AppVersionId versionId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            ImmutableArray<AppPath> dataFiles,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // These checks run before the try, so their failures escape the catch clauses below.
            Arg.IsNotNull(appRemote, "appRemote");
            Arg.IsValid(versionId, "versionId");
            Arg.IsValid(licenseSecret, "licenseSecret");
            Arg.IsValid(password, "password");
            Arg.IsValid(dataFiles, "dataFiles");

            try
            {
                return Execute(
                    appRemote,
                    versionId,
                    licenseSecret,
                    password,
                    dataFiles,
                    cancellationToken);
            }
            catch (AppRemoteVersionNotFound e)
            {
                // The four domain errors are caught before OperationCanceledException and
                // Exception, so they never become FunctionFatalError. Without a callback the
                // original is rethrown; a rethrow from one catch clause is not caught by the later
                // clauses of the same try, so it leaves unlogged.
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                // A callback result of null returns the default AppRemotePackageInfo, and any
                // other result is cast to AppRemotePackageInfo. An exception thrown by the
                // callback also bypasses the later catch clauses.
                var x = onAppRemoteVersionNotFound(e);
                if (x == null)
                    return default(AppRemotePackageInfo);
                return (AppRemotePackageInfo) x;
            }
            catch (InvalidAppPassword e)
            {
                // InvalidAppPassword gets the same handling, through its own callback.
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                var x = onInvalidAppPassword(e);
                if (x == null)
                    return default(AppRemotePackageInfo);
                return (AppRemotePackageInfo)x;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                var x = onInvalidAppAuthKey(e);
                if (x == null)
                    return default(AppRemotePackageInfo);
                return (AppRemotePackageInfo)x;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                var x = onExpiredAppAuthKey(e);
                if (x == null)
                    return default(AppRemotePackageInfo);
                return (AppRemotePackageInfo)x;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged as info and rethrown unchanged.
                LogInfo("GetFilteredNewAppRemoteContentInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // This is rethrown as is, so an error from a nested function is not wrapped twice.
                LogError("GetFilteredNewAppRemoteContentInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetFilteredNewAppRemoteContentInfo finished with fatal error.", exception);
                // Everything else is logged with the exception and wrapped, so callers see one
                // fatal type.
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Callers receive DelegateExecute through this delegate type and pass the four callbacks,
        /// any of which may be null, with each call.
        /// </summary>
        public GetFilteredNewAppRemoteContentInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // Both injected functions and the logging delegates are resolved from the container,
            // and the registration exposes only the returned delegate.
            builder
                .Register((context) => new GetFilteredNewAppRemoteContentInfo
                (
                    context.Resolve<GetAppRemoteContentInfoDelegate>(), 
                    context.Resolve<GetFilteredNewAppRemotePackageInfoBDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                    .GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Trace, exception: exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Info, exception: exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Warning, exception: exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, type: LogMessageType.Error, exception: exception));
        }
    }
}
