/*
 * Decides whether an app needs repair by checking its root directory, its stored metadata and the
 * entries that metadata lists. Execute first requires the root directory, then reads the metadata,
 * weighs the recorded state of the last install, update or repair task, and finally checks that
 * each listed entry still exists. Handlers passed to the read and the lookups throw
 * UnauthorizedAccessToAppRootDir. DelegateExecute, as it does for AppRootDirDoesNotExist, hands
 * that exception to an optional caller handler that may supply the answer. RegisterInContainer
 * registers the resulting delegate with Autofac.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DoesAppNeedRepair
    {
        private bool Execute(App app)
        {
            // A missing root directory ends the check with AppRootDirDoesNotExist before any
            // metadata is read.
            if (!DoesAppRootDirExist(app, null))
            {
                throw new AppRootDirDoesNotExist();
            }

            // If the read invokes this handler, it throws UnauthorizedAccessToAppRootDir, the
            // exception type that callers of this function can handle.
            AppMetaData appMetaData = ReadAppMetaData(app, e => { throw new UnauthorizedAccessToAppRootDir(); });

            // True when a last files-operation state exists and at least one of its install,
            // update or repair task states is present with Error set; && binds tighter than ||, so
            // each pair is tested on its own.
            bool hasAppErrors = appMetaData.Info.LastFilesOperationTaskState.HasValue &&
                               (appMetaData.Info.LastFilesOperationTaskState.Value.AppLastInstallTaskState.HasValue && appMetaData.Info.LastFilesOperationTaskState.Value.AppLastInstallTaskState.Value.Error.HasValue ||
                               appMetaData.Info.LastFilesOperationTaskState.Value.AppLastUpdateTaskState.HasValue && appMetaData.Info.LastFilesOperationTaskState.Value.AppLastUpdateTaskState.Value.Error.HasValue ||
                               appMetaData.Info.LastFilesOperationTaskState.Value.AppLastRepairTaskState.HasValue && appMetaData.Info.LastFilesOperationTaskState.Value.AppLastRepairTaskState.Value.Error.HasValue);

            if (appMetaData.Info.LastFilesOperationTaskState.HasValue &&
                hasAppErrors)
            {
                // With errors recorded, a present repair task state alone decides true. For
                // example, an errored update plus any repair state returns true, while an errored
                // install with no repair state skips to the entry check below.
                if (appMetaData.Info.LastFilesOperationTaskState.Value.AppLastRepairTaskState.HasValue)
                {
                    return true;
                }
            }
            else
            {
                // With no errors, a missing installed version plus recorded entries (say three)
                // returns true; with no version and no entries, the code falls through to an empty
                // loop and returns false.
                if (!appMetaData.Info.InstalledVersionId.HasValue)
                {
                    if (appMetaData.Entries.Length > 0)
                    {
                        return true;
                    }
                }
                else if (!appMetaData.Info.StartInfo.HasValue)
                {
                    // An installed version without StartInfo also counts as needing repair.
                    return true;
                }
            }

            // Each recorded entry is looked up in turn, and the first one without entry info
            // returns true, so later entries are not checked.
            foreach (AppMetaDataEntry appMetaDataEntry in appMetaData.Entries)
            {
                AppEntryInfo? appEntryInfo = GetAppEntryInfo(app, appMetaDataEntry.Path, e => { throw new UnauthorizedAccessToAppRootDir(); });
                if (!appEntryInfo.HasValue)
                {
                    return true;
                }
            }

            // Reached only when none of the checks above returned true.
            return false;
        }

        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; private set; }

        public ReadAppMetaDataDelegate ReadAppMetaData { get; private set; }

        public GetAppEntryInfoDelegate GetAppEntryInfo { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DoesAppNeedRepair(DoesAppRootDirExistDelegate doesAppRootDirExist, ReadAppMetaDataDelegate readAppMetaData, GetAppEntryInfoDelegate getAppEntryInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(readAppMetaData);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesAppRootDirExist = doesAppRootDirExist;
            ReadAppMetaData = readAppMetaData;
            GetAppEntryInfo = getAppEntryInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Either handler may answer for the call: a returned bool becomes the result and a null
        /// return gives false.
        /// </summary>
        private bool DelegateExecute(App app, HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (AppRootDirDoesNotExist e)
            {
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }
                else
                {
                    var result = onAppRootDirDoesNotExist(e);
                    if (result != null)
                    {
                        return (bool)result;
                    }
                    return false;
                }
            }
            catch (UnauthorizedAccessToAppRootDir e)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }
                else
                {
                    var result = onUnauthorizedAccessToAppRootDir(e);
                    if (result != null)
                    {
                        return (bool)result;
                    }
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DoesAppNeedRepair has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An already wrapped FunctionFatalError is rethrown as it is, not wrapped again.
                LogError("DoesAppNeedRepair failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DoesAppNeedRepair finished with fatal error.", exception);
                // Every other exception is logged with its details and wrapped, so callers receive
                // it as FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }

        public DoesAppNeedRepairDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new DoesAppNeedRepair(context.Resolve<DoesAppRootDirExistDelegate>(),
                context.Resolve<ReadAppMetaDataDelegate>(),
                context.Resolve<GetAppEntryInfoDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
