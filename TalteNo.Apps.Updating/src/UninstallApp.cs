/*
 * Uninstalls an app. It first requires the app root directory to exist. It then runs, on a
 * best-effort basis, any remote actions triggered by uninstall. Finally it deletes the app's extra
 * entries, its regular entries, its metadata file and then the directory itself, in that order.
 * The remote-action phase swallows every error, so a network or action failure never blocks
 * deletion. An access failure during the first three deletions aborts the rest. DelegateExecute
 * turns the two expected exceptions into optional caller handlers and wraps anything unexpected in
 * FunctionFatalError.
 */
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.FileSystem;
using TalteNo.Core.Utilities;
using System;
using System.Threading;
using System.Linq;
using TalteNo.Api.Models.Main;
using TalteNo.Apps.Remote;

namespace TalteNo.Apps.Updating
{
    public class UninstallApp
    {
        private void Execute(App app)
        {
            bool exists = DoesAppRootDirExist(app, null);

            if (!exists)
            {
                // This is thrown before any try block, so it reaches DelegateExecute directly;
                // when a handler is given, nothing is deleted and null is returned.
                throw new AppRootDirDoesNotExist();
            }

            // This catch-all covers reading the app info, building the remote and listing the
            // actions, so any of those failing skips the remote actions but still leads to
            // deletion.
            try
            {
                var info = GetAppInfo(app, null);
                // Only apps whose info carries a Secret have a remote to query; without one, the
                // code goes straight to deletion.
                if (info.Secret.HasValue)
                {
                    AppRemote remote = new AppRemote(info.Secret.Value, null);

                    // CancellationToken.None means this listing cannot be cancelled from within
                    // uninstall.
                    var remoteActionsInfo = GetAppRemoteActionsInfo(remote, CancellationToken.None, null);

                    foreach (AppRemoteActionInfo actionInfo in remoteActionsInfo)
                    {
                        // Only actions with at least one AppUninstall trigger run; an action with no
                        // triggers is skipped.
                        if (actionInfo.Triggers.Any(x => x.Type == AppRemoteActionTriggerType.AppUninstall))
                        {
                            // Each action is guarded separately, so one failing action does not
                            // stop the later ones from running.
                            try
                            {
                                ExecuteAppAction(app, actionInfo, null);
                            }
                            catch
                            {
                                // Ignore
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignored.
            }

            // The handlers turn a reported failure into UnauthorizedAccessToAppRootDir; once one
            // throws, the remaining deletions are skipped. For example, a failure while deleting
            // all entries leaves the metadata file and the directory in place.
            DeleteAppExtraEntries(app, _ => throw new UnauthorizedAccessToAppRootDir());
            DeleteAllAppEntries(app, _ => throw new UnauthorizedAccessToAppRootDir());
            DeleteAppMetaDataFile(app, _ => throw new UnauthorizedAccessToAppRootDir());

            // All three handlers do nothing, so none of the cases DeleteDir reports raise an
            // exception out of uninstall.
            DeleteDir(app.Path, _ => { }, _ => { }, _ => { });
        }

        public GetAppInfoDelegate GetAppInfo { get; }

        public GetAppRemoteActionsInfoDelegate GetAppRemoteActionsInfo { get; }

        public ExecuteAppActionDelegate ExecuteAppAction { get; }

        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }

        public DeleteAllAppEntriesDelegate DeleteAllAppEntries { get; }

        public DeleteAppMetaDataFileDelegate DeleteAppMetaDataFile { get; }

        public DeleteAppExtraEntriesDelegate DeleteAppExtraEntries { get; }

        public DeleteDirDelegate DeleteDir { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All eleven dependencies are asserted non-null before they are stored.
        /// </summary>
        public UninstallApp(GetAppInfoDelegate getAppInfo, GetAppRemoteActionsInfoDelegate getAppRemoteActionsInfo,
            ExecuteAppActionDelegate executeAppAction,
            DoesAppRootDirExistDelegate doesAppRootDirExist, DeleteAllAppEntriesDelegate deleteAllAppEntries,
            DeleteAppMetaDataFileDelegate deleteAppMetaDataFile,
            DeleteAppExtraEntriesDelegate deleteAppExtraEntries,
            DeleteDirDelegate deleteDir,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(getAppRemoteActionsInfo);
            Assert.IsNotNull(executeAppAction);
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(deleteAllAppEntries);
            Assert.IsNotNull(deleteAppMetaDataFile);
            Assert.IsNotNull(deleteAppExtraEntries);
            Assert.IsNotNull(deleteDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppInfo = getAppInfo;
            GetAppRemoteActionsInfo = getAppRemoteActionsInfo;
            ExecuteAppAction = executeAppAction;
            DoesAppRootDirExist = doesAppRootDirExist;
            DeleteAllAppEntries = deleteAllAppEntries;
            DeleteAppMetaDataFile = deleteAppMetaDataFile;
            DeleteAppExtraEntries = deleteAppExtraEntries;
            DeleteDir = deleteDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private object DelegateExecute(App app,
            HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // Only the app is checked here; its root directory is checked inside Execute.
            Arg.IsNotNull(app, "app");

            // AppRootDirDoesNotExist and UnauthorizedAccessToAppRootDir go to the caller's
            // handler, or are rethrown when the handler is null. Cancellation and
            // FunctionFatalError are logged and rethrown unchanged. Any other exception is logged
            // and wrapped in FunctionFatalError. Every path that does not throw returns null.
            try
            {
                Execute(app);
                return null;
            }
            catch (AppRootDirDoesNotExist exception)
            {
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }

                onAppRootDirDoesNotExist(exception);

                return null;
            }
            catch (UnauthorizedAccessToAppRootDir exception)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }

                onUnauthorizedAccessToAppRootDir(exception);

                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("UninstallApp has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("UninstallApp failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("UninstallApp finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public UninstallAppDelegate GetDelegate()
        {
            // DelegateExecute must keep the parameter list of UninstallAppDelegate for this method
            // group conversion to compile.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Autofac builds a new UninstallApp for each resolution and registers only its
            // delegate, so consumers depend on UninstallAppDelegate rather than on this class.
            builder.Register(context => new UninstallApp(
                getAppInfo: context.Resolve<GetAppInfoDelegate>(),
                getAppRemoteActionsInfo: context.Resolve<GetAppRemoteActionsInfoDelegate>(),
                executeAppAction: context.Resolve<ExecuteAppActionDelegate>(),
                doesAppRootDirExist: context.Resolve<DoesAppRootDirExistDelegate>(),
                deleteAllAppEntries: context.Resolve<DeleteAllAppEntriesDelegate>(),
                deleteAppMetaDataFile: context.Resolve<DeleteAppMetaDataFileDelegate>(),
                deleteAppExtraEntries: context.Resolve<DeleteAppExtraEntriesDelegate>(),
                deleteDir: context.Resolve<DeleteDirDelegate>(),
                log: context.Resolve<LogDelegate>(),
                beginLogRegion: context.Resolve<BeginLogRegionDelegate>(),
                endLogRegion: context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /* LOGGING */

        private void LogTrace(string message, Exception exception = null)
        {
            // All four helpers send a LogMessage at a fixed level through the same injected Log
            // delegate.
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
