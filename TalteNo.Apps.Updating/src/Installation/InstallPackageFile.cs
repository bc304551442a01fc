/*
 * Routes one package file to an installer by its runtime type. Data files go to the
 * InstallPackageDataFile delegate, patch files go to the ScheduleInstallPackagePatchFileTask
 * delegate, and any other type fails. InstallPackage calls it once per file. Like the other
 * install functions, it is exposed as a delegate through GetDelegate and RegisterInContainer, with
 * DelegateExecute adding argument checks, optional handlers for four expected failures, logging,
 * and FunctionFatalError wrapping.
 */
using Autofac;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;
using System.Threading;

namespace TalteNo.Apps.Updating.Installation
{
    public class InstallPackageFile
    {
        public InstallPackageDataFileDelegate InstallPackageDataFile { get; }
        public ScheduleInstallPackagePatchFileTaskDelegate ScheduleInstallPackagePatchFileTask { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All five dependencies must be non-null. Each is kept in a get-only property.
        /// </summary>
        public InstallPackageFile(InstallPackageDataFileDelegate installPackageDataFile, ScheduleInstallPackagePatchFileTaskDelegate scheduleInstallPackagePatchFileTask, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(installPackageDataFile);
            Assert.IsNotNull(scheduleInstallPackagePatchFileTask);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            InstallPackageDataFile = installPackageDataFile;
            ScheduleInstallPackagePatchFileTask = scheduleInstallPackagePatchFileTask;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null whenever it doesn't throw. Argument checks run before the try, so their
        /// failures skip logging and wrapping.
        /// </summary>
        private object DelegateExecute(App app, InstallState installState, IPackageFile file, ReportProgressDelegate<object> reportProgress, CancellationToken cancellationToken, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(installState, nameof(installState));
            Arg.IsNotNull(file, nameof(file));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            try
            {
                Execute(app, installState, file, reportProgress, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the original exception is rethrown unchanged. With one, the
                // handler runs and the call returns null. Anything the handler throws escapes
                // directly, since sibling catch clauses don't see it.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                onUnauthorizedAccess(e);
                return null;
            }
            catch (OutOfFreeDiskSpace e)
            {
                if (onOutOfFreeDiskSpace == null)
                {
                    throw;
                }
                onOutOfFreeDiskSpace(e);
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
            catch (OperationCanceledException)
            {
                // A cancellation is logged at Info level and rethrown as is, so callers can still
                // recognise it as cancellation.
                LogInfo("InstallPackageFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised by a nested delegate, such as
                // InstallPackageDataFile, is rethrown without a second wrap.
                LogError("InstallPackageFile failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("InstallPackageFile finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public InstallPackageFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Building this delegate resolves the data-file and patch-scheduling delegates from
            // the same container, so they must be registered there as well.
            builder.Register((c) =>
            {
                InstallPackageFile function = new InstallPackageFile(
                    c.Resolve<InstallPackageDataFileDelegate>(),
                    c.Resolve<ScheduleInstallPackagePatchFileTaskDelegate>(),
                    c.Resolve<LogDelegate>(),
                    c.Resolve<BeginLogRegionDelegate>(),
                    c.Resolve<EndLogRegionDelegate>()
                );
                return function.GetDelegate();
            });
        }


        /// <summary>
        /// The Log helpers wrap a message and optional exception in a LogMessage with a fixed
        /// level.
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

        private void Execute(App app, InstallState installState, IPackageFile file, ReportProgressDelegate<object> reportProgress, CancellationToken cancellationToken)
        {
            // The data-file test comes first, so a file that implements both interfaces is
            // installed as a data file. The caller's progress delegate and token are passed
            // through unchanged.
            if (file is IPackageDataFile dataFile)
            {
                InstallPackageDataFile(app, installState, dataFile, reportProgress, cancellationToken);
            }
            else if (file is IPackagePatchFile patchFile)
            {
                ScheduleInstallPackagePatchFileTask(app, installState, patchFile, reportProgress, cancellationToken);
            }
            else
            {
                // Any other IPackageFile type throws UnpredictedCondition, which reaches
                // DelegateExecute's catch clauses like any other failure from Execute.
                throw new UnpredictedCondition("Unknown package file type.");
            }
        }    
    }
}
