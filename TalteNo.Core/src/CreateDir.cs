/*
 * Creates a directory at a given path and exposes the operation as a CreateDirDelegate. Execute
 * does the file-system work and turns platform exceptions into this library's exception types.
 * DelegateExecute checks the path and passes each expected failure to an optional caller handler.
 * RegisterInContainer adds an instance to an Autofac container so that callers resolve only the
 * delegate.
 */
using System;
using System.IO;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class CreateDir
    {
        /// <summary>
        /// A file already at the path is reported as ConflictingFile before any creation is tried.
        /// An existing directory is not an error, because Directory.CreateDirectory returns without
        /// change when the directory is there, and it also creates any missing parent directories.
        /// </summary>
        private void Execute(Path path)
        {
            try
            {
                var file = new FileInfo(path);

                if (file.Exists)
                {
                    throw new ConflictingFile(path);
                }

                Directory.CreateDirectory(path);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccess(e);
            }
        }
        
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public CreateDir(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Each expected failure goes to its handler when one is given, and the method then falls
        /// through to return null, the same result as success. With a null handler the original
        /// exception is rethrown. A handler that throws sends its exception out unlogged, since a
        /// throw inside a catch clause is not seen by the sibling clauses.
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
                LogInfo("CreateDir has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // FunctionFatalError is caught before the general Exception clause, so an error
                // already wrapped by another function is logged and rethrown as it is, not wrapped
                // a second time.
                LogError("CreateDir failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("CreateDir finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

            return null;
        }

        public CreateDirDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Autofac registers the delegate itself as the service, and under its default lifetime
            // each resolution builds a new CreateDir around the resolved log delegates.
            builder.Register(context => new CreateDir(context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
