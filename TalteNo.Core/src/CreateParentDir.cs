/*
 * Makes sure the parent directory of a path exists, exposed as a CreateParentDirDelegate. Execute
 * asks the injected GetParentPath delegate for the parent and, when there is one, calls the
 * injected CreateDir delegate. DelegateExecute checks the path and passes expected failures to
 * optional handlers. It logs cancellation and wraps any other error in FunctionFatalError. Both
 * delegates and the log delegates come from the constructor, which the Autofac registration fills
 * from the container.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class CreateParentDir
    {
        /// <summary>
        /// A null parent means there is nothing to create, and the call succeeds. CreateDir gets
        /// null handlers, so it rethrows UnauthorizedAccess and ConflictingFile to DelegateExecute,
        /// which applies this caller's handlers. Any other failure arrives as FunctionFatalError
        /// and is rethrown after logging.
        /// </summary>
        private void Execute(Path path)
        {
            Path? parentPath = GetParentPath(path);

            if (parentPath != null)
            {
                CreateDir(parentPath.Value, null, null);
            }
        }
        
        public GetParentPathDelegate GetParentPath { get; }
        public CreateDirDelegate CreateDir { get; }
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public CreateParentDir(
            GetParentPathDelegate getParentPath,
            CreateDirDelegate createDir,
            LogDelegate log, 
            BeginLogRegionDelegate beginLogRegion, 
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getParentPath);
            Assert.IsNotNull(createDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetParentPath = getParentPath;
            CreateDir = createDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// When a handler is given, the failure counts as handled and null is returned, the same
        /// result as success. A null handler rethrows the original exception.
        /// </summary>
        private object DelegateExecute(Path path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<ConflictingFile> onConflictingFile)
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
            catch (ConflictingFile exception)
            {
                if (onConflictingFile == null) throw;
                onConflictingFile(exception);
            }
            catch (OperationCanceledException)
            {
                LogInfo("CreateParentDir has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An error that CreateDir has already wrapped is logged as another function's
                // failure and passed on unchanged.
                LogError("CreateParentDir failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("CreateParentDir finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

            return null;
        }

        public CreateParentDirDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // This registration needs GetParentPathDelegate and CreateDirDelegate in the container
            // too, and it resolves them each time this delegate is resolved.
            builder.Register(context => new CreateParentDir(context.Resolve<GetParentPathDelegate>(), context.Resolve<CreateDirDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
