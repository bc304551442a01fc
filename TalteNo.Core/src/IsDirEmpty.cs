/*
 * Tells whether an existing directory has no files or subfolders, exposed as an IsDirEmptyDelegate
 * built through Autofac. Execute turns a missing directory into NotExistingDir and the system's
 * access error into UnauthorizedAccess. The wrapper hands either one to a caller-supplied handler,
 * or rethrows it when that handler is null. Any other failure is logged and wrapped in
 * FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class IsDirEmpty
    {
        private bool Execute(Path path)
        {
            try
            {
                var directoryInfo = new System.IO.DirectoryInfo((string) path);

                // A missing path is reported as an error rather than as empty, so callers can tell
                // the two cases apart.
                if (!directoryInfo.Exists)
                {
                    throw new NotExistingDir(path);
                }

                // Any entry at all, file or subfolder, makes the result false. With
                // SearchOption.AllDirectories the whole tree is listed before counting, so large
                // trees take longer even though one entry settles the answer.
                return directoryInfo.GetFileSystemInfos("*", System.IO.SearchOption.AllDirectories).Length <= 0;
            }
            catch (UnauthorizedAccessException e)
            {
                // The system exception becomes the project's UnauthorizedAccess, so the wrapper
                // can route it to the caller's handler.
                throw new UnauthorizedAccess(e);
            }
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public IsDirEmpty(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private bool DelegateExecute(
            Path path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingDir> onNotExistingDir)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(path);
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // The handler returns an object that is read as a nullable bool, so null becomes
                // false. A handler returning true makes the call report an empty directory.
                return (bool?) onUnauthorizedAccess(exception) ?? false;
            }
            catch (NotExistingDir exception)
            {
                if (onNotExistingDir == null)
                {
                    throw;
                }

                // A missing directory follows the same rule: null from the handler reads as false.
                return (bool?) onNotExistingDir(exception) ?? false;
            }
            catch (OperationCanceledException) 
            {
                LogInfo("IsDirEmpty has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) 
            {
                LogError("IsDirEmpty failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("IsDirEmpty finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public IsDirEmptyDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(
            ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var isDirEmpty = new IsDirEmpty(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return isDirEmpty.GetDelegate();
            });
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
