/*
 * Looks up the patch-file entry for one path inside the diff package that a version patch link
 * points to, and returns null when the package has no such entry. Execute gets the package data
 * from the injected GetAppRemoteDiffInfo delegate and searches its file list. DelegateExecute is
 * the public entry point that GetDelegate hands out. It checks the arguments, runs Execute, and
 * sends four known failures to optional handlers, rethrowing when a handler is absent.
 * Cancellation is logged and rethrown, and any other exception is logged and wrapped in
 * FunctionFatalError.
 */
using System;
using System.Threading;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Api;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteDiffPatchFileInfo
    {
        /// <summary>
        /// Passes the same link, secrets and cancellation token on to the diff-info delegate, then
        /// takes the first file entry whose PatchFileInfo is set and whose Path equals the
        /// requested path. Entries without patch info are never matched. If two entries share a
        /// path, only the first counts.
        /// </summary>
        [CanBeNull]
        private AppRemotePackagePatchFileInfo? Execute([NotNull] AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId, [CanBeNull] AppLicenseSecret? licenseSecret, [CanBeNull] AppPassword? password, [NotNull]AppPath path, CancellationToken cancellationToken)
        {
            var packageInfo = GetAppRemoteDiffInfo(appRemote, versionPatchLinkId, licenseSecret, password, cancellationToken);
            // Checking HasValue before reading Value inside the predicate keeps entries without
            // patch info from being dereferenced.
            var filesInfo = packageInfo.FilesInfo.FirstOrNull(x => x.PatchFileInfo.HasValue && x.PatchFileInfo.Value.Path == path);
            if (!filesInfo.HasValue)
            {
                return null;
            }
            return filesInfo.Value.PatchFileInfo;
        }

        /// <summary>
        /// The only source of package data here; whatever it throws reaches the catch clauses in
        /// DelegateExecute.
        /// </summary>
        public GetAppRemoteDiffInfoDelegate GetAppRemoteDiffInfo { get; }
        
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }


        /// <summary>
        /// Each dependency is asserted non-null once here, so the other methods call them without
        /// checks.
        /// </summary>
        public GetAppRemoteDiffPatchFileInfo(GetAppRemoteDiffInfoDelegate getAppRemoteDiffInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteDiffInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            GetAppRemoteDiffInfo = getAppRemoteDiffInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        [CanBeNull]
        private AppRemotePackagePatchFileInfo? DelegateExecute([NotNull] AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId, [CanBeNull] AppLicenseSecret? licenseSecret, [CanBeNull] AppPassword? password, [NotNull]AppPath path, CancellationToken cancellationToken, [CanBeNull] HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound = null, [CanBeNull] HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null, [CanBeNull] HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null, [CanBeNull] HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null)
        {
            // These checks run before the try, so an exception from them escapes unlogged and is
            // not wrapped as FunctionFatalError.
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
            {
                // Each handler follows one rule: with no handler the original exception is
                // rethrown with its stack intact, otherwise the handler's return value becomes the
                // result and a null return yields null.
                if (onAppRemoteVersionPatchLinkNotFound == null)
                {
                    throw;
                }
                return (AppRemotePackagePatchFileInfo?) onAppRemoteVersionPatchLinkNotFound(exception);
            }
            catch (InvalidAppPassword exception)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }
                return (AppRemotePackagePatchFileInfo?) onInvalidAppPassword(exception);
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }
                return (AppRemotePackagePatchFileInfo?) onInvalidAppAuthKey(exception);
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }
                return (AppRemotePackagePatchFileInfo?) onExpiredAppAuthKey(exception);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown unchanged, so callers see
                // cancellation rather than a fatal error.
                LogInfo("GetAppRemoteDiffPatchFileInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised by a nested function is rethrown as it is, so
                // failures are wrapped only once.
                LogError("GetAppRemoteDiffPatchFileInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Must stay the last catch, because it would otherwise take the typed exceptions
                // above it; the original exception goes into both the log entry and the wrapper.
                LogError("GetAppRemoteDiffPatchFileInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }
        
        /// <summary>
        /// Returns DelegateExecute bound to this instance, so the delegate carries the injected
        /// dependencies with it.
        /// </summary>
        public GetAppRemoteDiffPatchFileInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the delegate rather than the class; the factory resolves the four
            // dependencies each time a delegate is built.
            builder.Register(context => new GetAppRemoteDiffPatchFileInfo(context.Resolve<GetAppRemoteDiffInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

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
