/*
 * Deletes an app's metadata file and exposes the operation as a DeleteAppMetaDataFileDelegate.
 * Execute asks the injected GetAppMetaDataFilePath delegate for the file's path and passes it to
 * DeleteFileIfExists. DelegateExecute, the method handed out by GetDelegate, checks the app
 * argument and runs Execute. It then sorts failures: UnauthorizedAccess goes to the caller's
 * handler when one is given, cancellation and FunctionFatalError are logged and rethrown, and
 * anything else is logged and wrapped in FunctionFatalError. RegisterInContainer registers that
 * delegate with Autofac and resolves the constructor's dependencies from the container.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Apps
{
    public class DeleteAppMetaDataFile
    {
        private void Execute(App app)
        {
            Path path = GetAppMetaDataFilePath(app);
            // Null is passed as the second argument, and whatever this call throws reaches the
            // catch blocks in DelegateExecute.
            DeleteFileIfExists(path, null);
        }

        public GetAppMetaDataFilePathDelegate GetAppMetaDataFilePath { get; private set; }

        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        /// <summary>
        /// All five dependencies are asserted non-null here, which is why the rest of the class
        /// calls them without further checks.
        /// </summary>
        public DeleteAppMetaDataFile(GetAppMetaDataFilePathDelegate getAppMetaDataFilePath, DeleteFileIfExistsDelegate deleteFileIfExists, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppMetaDataFilePath);
            Assert.IsNotNull(deleteFileIfExists);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppMetaDataFilePath = getAppMetaDataFilePath;
            DeleteFileIfExists = deleteFileIfExists;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private object DelegateExecute(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // The argument check sits outside the try, so its failure is neither logged nor
            // wrapped in FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                Execute(app);
                // There is no result to give, so null fills this method's object return type.
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    // The handler's outcome is not used; once it returns, the call counts as
                    // finished and null is returned.
                    onUnauthorizedAccess(e);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeleteAppMetaDataFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError is rethrown as it is, so an error already wrapped further
                // down is not wrapped a second time.
                LogError("DeleteAppMetaDataFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DeleteAppMetaDataFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DeleteAppMetaDataFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new DeleteAppMetaDataFile(context.Resolve<GetAppMetaDataFilePathDelegate>(),
                context.Resolve<DeleteFileIfExistsDelegate>(),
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
