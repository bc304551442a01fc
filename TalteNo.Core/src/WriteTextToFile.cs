/*
 * Writes text to a new file and hands callers a delegate rather than the object itself. A call
 * through that delegate goes to DelegateExecute, which checks the arguments and then calls
 * Execute. Execute rejects a path that is already taken, creates the parent directory through the
 * injected delegate, writes the file and retries on IOException. DelegateExecute then sorts the
 * failures: conflicts and access errors go to the caller's optional handlers, cancellation and
 * FunctionFatalError are logged and rethrown, and anything else is logged and wrapped as
 * FunctionFatalError.
 */
using Autofac;
using System;
using System.IO;
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Writes text to a new file and creates its parent directory first. An existing file or
    /// directory at the path is never overwritten.
    /// </summary>
    public class WriteTextToFile
    {
        /// <summary>
        /// Together with the catch filter, this allows at most 10 write attempts with 9 one-second
        /// waits between them.
        /// </summary>
        private const int MaxAttempts = 10;

        private void Execute(Path path, Text text)
        {
            try
            {
                var success = false;
                // Only IOExceptions are counted, because the catch filter increments this value.
                // The first IOException makes it 1, and 1 < 10 gives a retry. The tenth makes it
                // 10, the filter fails, and the exception leaves Execute.
                int attempts = 0;
                // Retries every second while an IOException occurs. A lasting IO fault ends the
                // loop after MaxAttempts, and the last IOException escapes.
                while (!success)
                {
                    try
                    {
                        // These checks throw exceptions that are not IOException, so a conflict
                        // leaves the retry loop at once.
                        if (new FileInfo(path).Exists)
                        {
                            throw new ConflictingFile(path);
                        }
                        if (new DirectoryInfo(path).Exists)
                        {
                            throw new ConflictingDir(path);
                        }
                        // A failure while creating the parent directory is wrapped as
                        // UnpredictedException and escapes the retry loop.
                        CreateParentDir(path, null, e =>
                        {
                            throw new UnpredictedException(e);
                        });

                        File.WriteAllText(path, text);

                        success = true;
                    }
                    catch (IOException e) when (++attempts < MaxAttempts)
                    {
                        // Each retry is logged with the IOException that caused it.
                        LogWarning("Retrying in 1 second...", e);
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // UnauthorizedAccessException is not an IOException, so it is never retried. It is
                // converted here into the type that DelegateExecute passes to
                // onUnauthorizedAccess.
                throw new UnauthorizedAccess(e);
            }
        }

        public CreateParentDirDelegate CreateParentDir { get; }
        public CreateFileDelegate CreateFile { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public WriteTextToFile(CreateParentDirDelegate createParentDir,
            CreateFileDelegate createFile,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Each of the five injected delegates is required, and a null one fails construction.
            Assert.IsNotNull(createParentDir);
            Assert.IsNotNull(createFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CreateParentDir = createParentDir;
            CreateFile = createFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Always returns null on success. The three expected failures go to optional handlers, and
        /// each handler that is present swallows its exception.
        /// </summary>
        private object DelegateExecute(Path path, Text text, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<ConflictingDir> onConflictingDir, HandleExceptionDelegate<ConflictingFile> onConflictingFile)
        {
            // These checks run before the try, so an ArgNotValid reaches the caller as it is,
            // without being logged or wrapped in FunctionFatalError.
            Arg.IsValid(path, "path");
            Arg.IsValid(text, "text");

            try
            {
                Execute(path, text);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // If no handler is given, the exception is rethrown unchanged. If one is given,
                // the exception stops here once the handler returns.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess.Invoke(e);
                return null;
            }
            catch (ConflictingDir e)
            {
                if (onConflictingDir == null)
                {
                    throw;
                }

                onConflictingDir.Invoke(e);
                return null;
            }
            catch (ConflictingFile e)
            {
                if (onConflictingFile == null)
                {
                    throw;
                }

                onConflictingFile.Invoke(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged as info and passed on as it is, so it is not treated as a
                // fatal error.
                LogInfo("WriteTextToFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError is rethrown here as it is, so the general catch below does
                // not wrap it a second time.
                LogError("WriteTextToFile failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception becomes FunctionFatalError, including an IOException still
                // failing after the tenth attempt.
                LogError("WriteTextToFile finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public WriteTextToFileDelegate GetDelegate()
        {
            // The method group becomes a delegate bound to this instance, so the delegate's
            // callers never see the class.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Only the delegate is registered. Under the default Autofac lifetime, each resolution
            // builds a new WriteTextToFile from the five resolved dependencies.
            builder.Register(
                    context =>
                        new WriteTextToFile(context.Resolve<CreateParentDirDelegate>(),
                            context.Resolve<CreateFileDelegate>(),
                            context.Resolve<LogDelegate>(),
                            context.Resolve<BeginLogRegionDelegate>(),
                            context.Resolve<EndLogRegionDelegate>())
                        .GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            // The exception may be null, and each log helper passes it through together with its
            // own message type.
            Log.Invoke(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
