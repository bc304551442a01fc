/*
 * Launches an installed app's executable as a process and returns its ProcessId. Execute first
 * checks that the root dir exists, that the app is installed and needs no repair, and that start
 * info is stored. It then resolves the executable's full path, takes its parent folder as the
 * working directory, joins the stored and extra arguments and calls StartProcess. Failures inside
 * collaborators are turned into the four expected exceptions. DelegateExecute routes each of these
 * to its own handler and logs and wraps anything else. Callers resolve StartAppDelegate from the
 * container rather than this class.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Starts the app and returns its process id. The app must be installed and not need repair; a
    /// missing root dir, denied access, not-installed and needs-repair each go to their own
    /// handler, whose returned object becomes the result. A null from a handler gives
    /// default(ProcessId).
    /// </summary>
    public delegate ProcessId StartAppDelegate(
        App app,
        Text? appProcessExtraArgsAsText,
        ImmutableArray<EnvVarInfo> appProcessEnvVarsInfo,
        HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
        HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
        HandleExceptionAndReturnDelegate<AppIsNotInstalled> onAppIsNotInstalled,
        HandleExceptionAndReturnDelegate<AppNeedsRepair> onAppNeedsRepair);

    /// <summary>
    /// Starts an app. Requirements: App is installed, App does not need repair.
    /// </summary>
    [UsedImplicitly]
    public class StartApp
    {
        /// <summary>
        /// First gate in Execute, checked before IsAppInstalled, so a missing root dir surfaces as
        /// AppRootDirDoesNotExist rather than as a failure inside the later checks.
        /// </summary>
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }

        public IsAppInstalledDelegate IsAppInstalled { get; }

        public DoesAppNeedRepairDelegate DoesAppNeedRepair { get; }

        /// <summary>
        /// Supplies ExecutablePath and ExecutableArgs. A null result is treated as needing repair.
        /// </summary>
        public GetAppStartInfoDelegate GetAppStartInfo { get; }

        /// <summary>
        /// Resolves the stored ExecutablePath against the app, giving the path that is launched and
        /// whose parent becomes the working directory.
        /// </summary>
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        public GetParentPathDelegate GetParentPath { get; }

        public StartProcessDelegate StartProcess { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public StartApp(
            DoesAppRootDirExistDelegate doesAppRootDirExist,
            IsAppInstalledDelegate isAppInstalled,
            DoesAppNeedRepairDelegate doesAppNeedRepair,
            GetAppStartInfoDelegate getAppStartInfo,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            GetParentPathDelegate getParentPath,
            StartProcessDelegate startProcess,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Every collaborator is checked once here at construction, before any property is set.
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(isAppInstalled);
            Assert.IsNotNull(doesAppNeedRepair);
            Assert.IsNotNull(getAppStartInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(getParentPath);
            Assert.IsNotNull(startProcess);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesAppRootDirExist = doesAppRootDirExist;
            IsAppInstalled = isAppInstalled;
            DoesAppNeedRepair = doesAppNeedRepair;
            GetAppStartInfo = getAppStartInfo;
            GetAppEntryFullPath = getAppEntryFullPath;
            GetParentPath = getParentPath;
            StartProcess = startProcess;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The checks run in order: root dir, installed, needs repair, start info. Each failure
        /// throws the matching expected exception before any process starts.
        /// </summary>
        private ProcessId Execute(
            App app, 
            Text? appProcessExtraArgsAsText,
            ImmutableArray<EnvVarInfo> appProcessEnvVarsInfo)
        {
            if (!DoesAppRootDirExist(app, null))
            {
                throw new AppRootDirDoesNotExist();
            }

            // The root dir was just confirmed to exist, so an AppRootDirDoesNotExist raised inside
            // this check is treated as unexpected. It is wrapped in UnpredictedException instead
            // of being reported as an expected missing root dir.
            if (!IsAppInstalled(
                    app,
                    delegate(AppRootDirDoesNotExist exception)
                    {
                        throw new UnpredictedException(exception);
                    },
                    null))
            {
                throw new AppIsNotInstalled();
            }

            // Same mapping as above. Repair is only checked once the app is known to be installed.
            if (DoesAppNeedRepair(
                    app,
                    delegate(AppRootDirDoesNotExist exception)
                    {
                        throw new UnpredictedException(exception);
                    },
                    null))
            {
                throw new AppNeedsRepair();
            }

            // Read last, only for an app that is installed and needs no repair.
            AppStartInfo? appStartInfo = GetAppStartInfo(
                app,
                null);

            // An installed app with no start info cannot be launched, so this counts as needing
            // repair.
            if (!appStartInfo.HasValue)
            {
                throw new AppNeedsRepair();
            }

            Path entryPath = GetAppEntryFullPath(app, appStartInfo.Value.ExecutablePath);
            // Nullable because a path may have no parent; the Assert below requires one before the
            // process starts.
            Path? entryWorkingDirectoryPath = GetParentPath(entryPath);
            // Starts from the stored args, which may be null.
            Text? entryExtraArgsAsText = appStartInfo.Value.ExecutableArgs;
            // Extra args are appended after the stored args with one space between them. For
            // example, stored "-a" and extra "-b" give "-a -b". With no stored args, the extra
            // args are used as they are.
            if (appProcessExtraArgsAsText.HasValue)
            {
                // When no extra args are passed, the stored args stay as they are, so stored "-a"
                // alone gives "-a", and with neither, StartProcess receives null.
                entryExtraArgsAsText = !entryExtraArgsAsText.HasValue
                    ? appProcessExtraArgsAsText
                    : new Text(string.Format("{0} {1}", entryExtraArgsAsText.Value, appProcessExtraArgsAsText));
            }
            
            // The working directory is the folder that holds the executable.
            Assert.IsNotNull(entryWorkingDirectoryPath);

            // Two StartProcess failures are mapped. Denied access becomes
            // UnauthorizedAccessToAppRootDir, and a missing executable becomes AppNeedsRepair, the
            // same result as missing start info.
            return StartProcess(
                entryPath,
                entryExtraArgsAsText,
                appProcessEnvVarsInfo,
                entryWorkingDirectoryPath.Value,
                delegate(UnauthorizedAccess exception)
                {
                    throw new UnauthorizedAccessToAppRootDir();
                },
                delegate(NotExistingFile exception)
                {
                    throw new AppNeedsRepair();
                });
        }

        /// <summary>
        /// Expected exceptions go to the handlers, and their result is cast to ProcessId. A
        /// non-ProcessId result would throw inside the catch.
        /// </summary>
        private ProcessId DelegateExecute(
            App app, 
            Text? appProcessExtraArgsAsText,
            ImmutableArray<EnvVarInfo> appProcessEnvVarsInfo,
            HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
            HandleExceptionAndReturnDelegate<AppIsNotInstalled> onAppIsNotInstalled,
            HandleExceptionAndReturnDelegate<AppNeedsRepair> onAppNeedsRepair)
        {
            // These checks run before the try, so a bad argument is neither given to a handler nor
            // logged and wrapped in FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appProcessExtraArgsAsText, nameof(appProcessExtraArgsAsText));
            Arg.IsValid(appProcessEnvVarsInfo, nameof(appProcessEnvVarsInfo));

            try
            {
                return Execute(app, appProcessExtraArgsAsText, appProcessEnvVarsInfo);
            }
            catch (AppRootDirDoesNotExist exception)
            {
                // With no handler, the exception is rethrown to the caller unchanged. The other
                // three expected-exception branches follow the same pattern.
                if (onAppRootDirDoesNotExist == null) { throw; }
                object result = onAppRootDirDoesNotExist(exception);
                // For example, a handler returning null gives default(ProcessId), and a handler
                // returning a boxed ProcessId gives that id.
                return result == null ? default(ProcessId) : (ProcessId)result;
            }
            catch (UnauthorizedAccessToAppRootDir exception)
            {
                if (onUnauthorizedAccessToAppRootDir == null) { throw; }
                object result = onUnauthorizedAccessToAppRootDir(exception);
                return result == null ? default(ProcessId) : (ProcessId)result;
            }
            catch (AppIsNotInstalled exception)
            {
                if (onAppIsNotInstalled == null) { throw; }
                object result = onAppIsNotInstalled(exception);
                return result == null ? default(ProcessId) : (ProcessId)result;
            }
            catch (AppNeedsRepair exception)
            {
                if (onAppNeedsRepair == null) { throw; }
                object result = onAppNeedsRepair(exception);
                return result == null ? default(ProcessId) : (ProcessId)result;
            }
            catch (OperationCanceledException)
            {
                // Logged at Info level and rethrown unchanged so the cancellation reaches the
                // caller.
                LogInfo("StartApp has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a collaborator passes through as it is, so it is never
                // wrapped twice.
                LogError("StartApp failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Only exceptions not caught above reach here. The four expected types are caught
                // earlier, so they never become FunctionFatalError.
                LogError("StartApp finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance, so every call uses the collaborators
        /// given to the constructor.
        /// </summary>
        public StartAppDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Only the delegate is registered, and each collaborator delegate is resolved from the
        /// same Autofac context.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder
                .Register(context => new StartApp(
                    context.Resolve<DoesAppRootDirExistDelegate>(),
                    context.Resolve<IsAppInstalledDelegate>(),
                    context.Resolve<DoesAppNeedRepairDelegate>(),
                    context.Resolve<GetAppStartInfoDelegate>(),
                    context.Resolve<GetAppEntryFullPathDelegate>(),
                    context.Resolve<GetParentPathDelegate>(),
                    context.Resolve<StartProcessDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message in a LogMessage with a fixed level and passes it to the
        /// injected Log.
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
