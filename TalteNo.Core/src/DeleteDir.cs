/*
 * Deletes an empty directory, exposed as a DeleteDirDelegate. Execute maps platform exceptions
 * onto three outcomes: NotExistingDir, NotEmptyDir and UnauthorizedAccess. DelegateExecute passes
 * each outcome to an optional caller handler, logs cancellation and wraps any other error in
 * FunctionFatalError. DeleteDirIfExists builds on this delegate by handling only the
 * missing-directory case.
 */
using System;
using System.IO;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class DeleteDir
    {
        /// <summary>
        /// Directory.Delete without the recursive flag removes only an empty directory.
        /// DirectoryNotFoundException derives from IOException, so the filter lets it past the
        /// inner clause to become NotExistingDir in the outer one. Every other IOException, a
        /// non-empty directory among them, becomes NotEmptyDir.
        /// </summary>
        private void Execute(Path path)
        {
            try
            {
                try
                {
                    Directory.Delete(path);
                }
                catch (IOException exception) when (!(exception is DirectoryNotFoundException))
                {
                    throw new NotEmptyDir(path);
                }
            }
            catch (DirectoryNotFoundException)
            {
                throw new NotExistingDir(path);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new UnauthorizedAccess(exception);
            }
        }
        
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public DeleteDir(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null both on success and after a handler has dealt with a failure, so the result
        /// cannot tell the two apart. A null handler makes that failure rethrow to the caller.
        /// </summary>
        private object DelegateExecute(Path path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingDir> onNotExistingDir,
            HandleExceptionDelegate<NotEmptyDir> onNotEmptyDir)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                Execute(path);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null) throw;
                onUnauthorizedAccess(exception);
            }
            catch (NotExistingDir exception)
            {
                if (onNotExistingDir == null) throw;
                onNotExistingDir(exception);
            }
            catch (NotEmptyDir exception)
            {
                if (onNotEmptyDir == null) throw;
                onNotEmptyDir(exception);
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeleteDir has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError is already wrapped, so it is logged and rethrown instead of
                // being wrapped a second time by the clause below.
                LogError("DeleteDir failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DeleteDir finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

            return null;
        }

        public DeleteDirDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution builds a new DeleteDir around the resolved log delegates and
            // registers only its delegate as the service.
            builder.Register(context => new DeleteDir(context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            // Each level helper wraps the message and optional exception in a LogMessage and
            // passes it to the injected Log delegate.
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
