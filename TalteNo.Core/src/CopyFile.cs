/*
 * Copies one file to a new path, refusing to replace anything already at the target, and exposes
 * the step as a CopyFileDelegate. Execute checks the target, performs the copy, and maps .NET
 * file-system exceptions to this library's exception types. DelegateExecute then sends each of
 * those types to its own optional handler, rethrowing when that handler is null. Any other failure
 * is wrapped in FunctionFatalError.
 */
using System;
using System.IO;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class CopyFile
    {
        private void Execute(Path sourcePath, Path targetPath)
        {
            try
            {
            
                // The target is checked first as a file and then as a directory. An existing file
                // raises ConflictingFile and an existing directory raises ConflictingDir, both
                // before File.Copy runs.
                var targetFileInfo = new FileInfo(targetPath);
                if (targetFileInfo.Exists)
                {
                    throw new ConflictingFile(targetPath);
                }

                var targetDirectoryInfo = new DirectoryInfo(targetPath);
                if (targetDirectoryInfo.Exists)
                {
                    throw new ConflictingDir(targetPath);
                }

                // The two-argument File.Copy does not overwrite. An IOException not mapped below
                // reaches DelegateExecute and becomes FunctionFatalError.
                File.Copy(sourcePath, targetPath);
            }
            catch (DirectoryNotFoundException e)
            {
                // Missing-directory and missing-file errors are both reported as NotExistingFile
                // naming the source path.
                throw new NotExistingFile(sourcePath, e);
            }
            catch (FileNotFoundException e)
            {
                throw new NotExistingFile(sourcePath, e);
            }
            catch (UnauthorizedAccessException e)
            {
                // Converted so that DelegateExecute can route it to onUnauthorizedAccess.
                throw new UnauthorizedAccess(e);
            }
        }
        
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public CopyFile(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

         /// <summary>
         /// Returns null whenever it does not throw. Each typed exception goes to its handler when
         /// one is given, and is otherwise rethrown unlogged. A handler's own exception propagates
         /// without passing the later catch clauses. Arg.IsValid runs before the try, so its
         /// exceptions are neither logged nor wrapped.
         /// </summary>
         private object DelegateExecute(
            Path sourcePath,
            Path targetPath,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
            HandleExceptionDelegate<ConflictingFile> onConflictingFile,
            HandleExceptionDelegate<ConflictingDir> onConflictingDir)
        {
            Arg.IsValid(sourcePath, nameof(sourcePath));
            Arg.IsValid(targetPath, nameof(targetPath));

            try
            {
                Execute(sourcePath, targetPath);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);
                return null;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                onNotExistingFile(e);
                return null;
            }
            catch (ConflictingFile e)
            {
                if (onConflictingFile == null)
                {
                    throw;
                }

                onConflictingFile(e);
                return null;
            }
            catch (ConflictingDir e)
            {
                if (onConflictingDir == null)
                {
                    throw;
                }

                onConflictingDir(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("CopyFile has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // FunctionFatalError is rethrown as it is rather than wrapped a second time.
                LogError("CopyFile failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                // Any other exception, such as an unmapped IOException from File.Copy, is logged
                // with its details and wrapped.
                LogError("CopyFile finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Gets the delegate object for this operation.
        /// </summary>
        /// <returns>CopyFile delegate.</returns>
        public CopyFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers CopyFile in a specified container builder.
        /// </summary>
        /// <param name="builder">Container builder to register in.</param>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The container serves CopyFileDelegate. Under Autofac's default lifetime, each
            // resolution constructs a new CopyFile with the three logging delegates.
            builder.Register(context => new CopyFile(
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
