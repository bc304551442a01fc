/*
 * Resolves one file path inside a remote app version to that file's data file info, or null when
 * the version's content lists no data file with that path. The content description comes from the
 * injected GetAppRemoteContentInfoDelegate, and the lookup here is only a search of its FilesInfo.
 * GetDelegate exposes DelegateExecute, which validates the arguments and runs Execute. It lets the
 * four caller-supplied handlers turn the four typed failures into a return value, logs
 * cancellation and other failures, and wraps any unexpected exception in FunctionFatalError.
 * RegisterInContainer puts that delegate into an Autofac container.
 */
using System;
using System.Threading;
using TalteNo.Core.CSharp;
using Autofac;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    ///     Creates a <see cref="GetAppRemoteContentDataFileInfoDelegate" /> based on the given function parameters.
    /// </summary>
    public class GetAppRemoteContentDataFileInfo
    {
        /// <summary>
        /// Fetches the whole content description for the version and scans its file list. A missing
        /// path is an ordinary null result, not an exception.
        /// </summary>
        private AppRemotePackageDataFileInfo? Execute(
            AppRemote appRemote,
            AppVersionId versionId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            AppPath path,
            CancellationToken cancellationToken)
        {
            // All four handlers are null, so in GetAppRemoteContentInfo's DelegateExecute the
            // typed exceptions are rethrown instead of becoming a value, and they reach the
            // matching catch blocks of DelegateExecute here.
            AppRemotePackageInfo contentInfo = GetAppRemoteContentInfo(
                appRemote, 
                versionId, 
                licenseSecret, 
                password, 
                cancellationToken,
                null,
                null,
                null,
                null);

            // Entries without DataFileInfo are skipped. Paths are compared as plain strings, so
            // the match is exact and case-sensitive: "data/a.bin" does not match "Data/a.bin" or
            // "data/a.bin/".
            var fileInfo = contentInfo.FilesInfo.FirstOrNull(x =>
                x.DataFileInfo.HasValue && (string) x.DataFileInfo.Value.Path == (string) path);

            if (!fileInfo.HasValue)
            {
                return null;
            }

            return fileInfo.Value.DataFileInfo;
        }

        /// <summary>
        /// Source of the version's content description. Its own errors arrive here as
        /// AppRemoteVersionNotFound, InvalidAppPassword and similar types, or as
        /// FunctionFatalError.
        /// </summary>
        public GetAppRemoteContentInfoDelegate GetAppRemoteContentInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is asserted non-null on construction, so the methods below use them
        /// without further checks.
        /// </summary>
        public GetAppRemoteContentDataFileInfo(
            GetAppRemoteContentInfoDelegate getAppRemoteContentInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteContentInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteContentInfo = getAppRemoteContentInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        // ReSharper disable once InconsistentNaming
        private AppRemotePackageDataFileInfo? DelegateExecute(
            AppRemote appRemote,
            AppVersionId versionId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            AppPath path,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // These checks run before the try block, so a bad argument is neither logged nor
            // wrapped in FunctionFatalError. The path is validated here because Execute relies on
            // it for the comparison.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));
            Arg.IsValid(password, nameof(password));
            Arg.IsValid(path, nameof(path));

            AppRemotePackageDataFileInfo? dataFile;

            try
            {
                dataFile = Execute(
                    appRemote,
                    versionId,
                    licenseSecret,
                    password,
                    path,
                    cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                // With no handler, the typed exception goes to the caller unchanged. Otherwise the
                // handler's return value becomes the result.
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }
                // A handler that returns null yields a null data file info, the same result as a
                // path that is not found.
                dataFile = (AppRemotePackageDataFileInfo?) onAppRemoteVersionNotFound(exception);
            }
            catch (InvalidAppPassword exception)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                dataFile = (AppRemotePackageDataFileInfo?) onInvalidAppPassword(exception);
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                dataFile = (AppRemotePackageDataFileInfo?) onInvalidAppAuthKey(exception);
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                dataFile = (AppRemotePackageDataFileInfo?) onExpiredAppAuthKey(exception);
            }
            catch (OperationCanceledException)
            {
                // Cancellation has to be caught before the general Exception clause, or it would
                // be reported as a fatal error.
                LogInfo("GetAppRemoteContentDataFileInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from the content info delegate is logged and rethrown as it
                // is, so it is not wrapped a second time.
                LogError("GetAppRemoteContentDataFileInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and rethrown wrapped in
                // FunctionFatalError, so callers see one failure type for unexpected errors.
                LogError("GetAppRemoteContentDataFileInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

            return dataFile;
        }
        
        /// <summary>
        ///     Creates a <see cref="GetAppRemoteContentDataFileInfoDelegate"/> based on the given function parameters.
        /// </summary>
        public GetAppRemoteContentDataFileInfoDelegate GetDelegate()
        {
            // The returned delegate is bound to this instance and keeps its dependencies alive.
            return DelegateExecute;
        }

        /// <summary>
        /// Registers the delegate, not the class. Each time Autofac runs the factory, it builds a
        /// new instance from the four resolved dependencies.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder
                .Register(context =>
                        new GetAppRemoteContentDataFileInfo(
                                context.Resolve<GetAppRemoteContentInfoDelegate>(),
                                context.Resolve<LogDelegate>(),
                                context.Resolve<BeginLogRegionDelegate>(),
                                context.Resolve<EndLogRegionDelegate>())
                            .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage at one fixed level
        /// and passes it to the injected Log delegate.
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
