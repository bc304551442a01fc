/*
 * Produces remote package info for an app version patch link by chaining two injected delegates:
 * one fetches remote diff info, and the other combines that result with the given data and patch
 * file lists to yield the package info. Callers get this work as a delegate, either from
 * GetDelegate or from the Autofac registration in RegisterInContainer. The public path validates
 * arguments and then runs the two steps. It lets optional callbacks turn four known failures into
 * a result, logs cancellation and errors, and wraps other exceptions in FunctionFatalError.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using TalteNo.Apps;
using Autofac;
using System;
using TalteNo.Core.IO;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemoteDiffInfo
    {
        /// <summary>
        /// Runs the two steps strictly in order, since the second consumes the first's result. It
        /// does no validation or exception handling itself; DelegateExecute supplies both.
        /// </summary>
        AppRemotePackageInfo Execute(AppRemote appRemote,
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            ImmutableArray<AppPath> dataFiles,
            ImmutableArray<AppPath> patchFiles,
            CancellationToken cancellationToken)
        {
            // The inner delegate's four trailing arguments are passed as null, and anything it
            // throws reaches the catch clauses of DelegateExecute.
            var appRemoteDiffInfo = GetAppRemoteDiffInfo(
                appRemote, versionPatchLinkId, licenseSecret, password, cancellationToken, null, null, null, null);
            return GetFilteredNewAppRemotePackageInfoB(appRemoteDiffInfo, dataFiles, patchFiles);
        }

        public GetAppRemoteDiffInfoDelegate GetAppRemoteDiffInfo { get; }
        public GetFilteredNewAppRemotePackageInfoBDelegate GetFilteredNewAppRemotePackageInfoB { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemoteDiffInfo(GetAppRemoteDiffInfoDelegate getAppRemoteDiffInfo,
            GetFilteredNewAppRemotePackageInfoBDelegate getFilteredNewAppRemotePackageInfoB,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteDiffInfo);
            Assert.IsNotNull(getFilteredNewAppRemotePackageInfoB);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteDiffInfo = getAppRemoteDiffInfo;
            GetFilteredNewAppRemotePackageInfoB = getFilteredNewAppRemotePackageInfoB;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Arguments are checked before the try block, so a failed check is neither logged nor
        /// wrapped here. Each of the four callbacks is optional. If a callback is null, its
        /// exception is rethrown unchanged. Otherwise the callback's result is returned, with null
        /// becoming default(AppRemotePackageInfo) and any other value cast to AppRemotePackageInfo.
        /// </summary>
        AppRemotePackageInfo DelegateExecute(AppRemote appRemote,
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            ImmutableArray<AppPath> dataFiles,
            ImmutableArray<AppPath> patchFiles,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsNotNull(appRemote, "appRemote");
            Arg.IsValid(versionPatchLinkId, "versionPatchLinkId");
            Arg.IsValid(licenseSecret, "licenseSecret");
            Arg.IsValid(password, "password");
            Arg.IsValid(dataFiles, "dataFiles");
            Arg.IsValid(patchFiles, "patchFiles");

            try
            {
                return Execute(appRemote, versionPatchLinkId, licenseSecret, password, dataFiles, patchFiles, cancellationToken);
            }
            catch (AppRemoteVersionPatchLinkNotFound exception)
            {
                if (onAppRemoteVersionPatchLinkNotFound == null)
                    throw;

                // An exception raised inside this catch block, whether by the callback or by the
                // cast below, is not caught by the later clauses of the same try. It therefore
                // leaves the method unlogged and unwrapped. The three catch blocks below behave
                // the same way.
                var result = onAppRemoteVersionPatchLinkNotFound(exception);
                if (result == null)
                    return default(AppRemotePackageInfo);
                else
                    return (AppRemotePackageInfo)result;
            }
            catch (InvalidAppPassword exception)
            {
                if (onInvalidAppPassword == null)
                    throw;

                var result = onInvalidAppPassword(exception);
                if (result == null)
                    return default(AppRemotePackageInfo);
                else
                    return (AppRemotePackageInfo)result;
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey == null)
                    throw;

                var result = onInvalidAppAuthKey(exception);
                if (result == null)
                    return default(AppRemotePackageInfo);
                else
                    return (AppRemotePackageInfo)result;
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                    throw;

                var result = onExpiredAppAuthKey(exception);
                if (result == null)
                    return default(AppRemotePackageInfo);
                else
                    return (AppRemotePackageInfo)result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown as the original exception,
                // without wrapping.
                LogInfo($"{nameof(GetFilteredNewAppRemoteDiffInfo)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Rethrown unchanged so a FunctionFatalError is never wrapped twice; this log
                // entry omits the exception object.
                LogError($"{nameof(GetFilteredNewAppRemoteDiffInfo)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and wrapped, so unexpected
                // failures surface as FunctionFatalError.
                LogError($"{nameof(GetFilteredNewAppRemoteDiffInfo)} finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetFilteredNewAppRemoteDiffInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The service type is the lambda's return type,
            // GetFilteredNewAppRemoteDiffInfoDelegate. All five dependency types must be
            // resolvable from the container when this delegate is resolved.
            builder.Register((context) =>
                {
                    var function = new GetFilteredNewAppRemoteDiffInfo(
                        context.Resolve<GetAppRemoteDiffInfoDelegate>(),
                        context.Resolve<GetFilteredNewAppRemotePackageInfoBDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>());

                    return function.GetDelegate();
                }
            );
        }

        /// <summary>
        /// Each of these helpers wraps the message and optional exception in a LogMessage at a
        /// fixed level and passes it to the injected Log delegate.
        /// </summary>
        void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
