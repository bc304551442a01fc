/*
 * Reads a file's whole contents into a Text value, behind the same delegate wrapper as the move
 * classes. Execute retries File.ReadAllText once a second while IO errors such as sharing
 * violations occur. A missing file or folder becomes NotExistingFile at once, and denied access
 * becomes UnauthorizedAccess. DelegateExecute lets a handler for either typed error supply the
 * Text to return, and it logs and wraps any other failure as FunctionFatalError, including the
 * IOException left after the last try.
 */
using TalteNo.Core.CSharp;
using System;
using Autofac;
using System.IO;
using System.Threading;

namespace TalteNo.Core.IO {

    /// <summary>
    /// Reads a whole file as text, retrying every second, up to MaxAttempts times, while an IO
    /// error such as a lock blocks the read.
    /// </summary>
    public class ReadTextFromFile {
        /// <summary>
        /// Failures 1 to 9 pass the ++attempts &lt; MaxAttempts filter and retry, and the 10th
        /// fails it, so a locked file costs up to ten reads and about nine seconds.
        /// </summary>
        private const int MaxAttempts = 10;

        Text Execute(Path path) {
            try {
                // Nullable so that the loop can tell "not yet read" apart from a read that
                // returned empty text.
                Text? text = null;
                int attempts = 0;
                do {
                    try {
                        // File.ReadAllText detects the encoding from a byte order mark and
                        // otherwise reads UTF-8. An empty file still produces a non-null value
                        // here, so it ends the loop.
                        text = new Text(File.ReadAllText(path));
                    } catch (DirectoryNotFoundException exception) {
                        // These two derive from IOException but come before its filtered clause,
                        // so a missing file is never retried.
                        throw new NotExistingFile(path, exception);
                    } catch (FileNotFoundException exception) {
                        throw new NotExistingFile(path, exception);
                    } catch (IOException exception) when (++attempts < MaxAttempts) {
                        LogWarning("Retrying in 1 second...", exception);
                        Thread.Sleep(1000);
                    }
                } while (text == null);
                // The loop only ends with text set, because every failing pass either retries or
                // throws, so Value is always present here.
                return text.Value;
            } catch (UnauthorizedAccessException exception) {
                // UnauthorizedAccessException is not an IOException, so the first denied read ends
                // the call without retry.
                throw new UnauthorizedAccess(exception);
            }
        }

        public LogDelegate Log {
            get;
        }

        public BeginLogRegionDelegate BeginLogRegion {
            get;
        }

        public EndLogRegionDelegate EndLogRegion {
            get;
        }

        public ReadTextFromFile(LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion) {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// A handler may supply a replacement Text. If it returns null, default(Text) comes back
        /// instead. A null handler rethrows the typed error.
        /// </summary>
        Text DelegateExecute(Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile) {
            // The check sits outside the try, so an invalid path does not become
            // FunctionFatalError.
            Arg.IsValid(path, nameof(path));
            try {
                return Execute(path);
            } catch (UnauthorizedAccess exception) {
                if (onUnauthorizedAccess == null) { throw; }
                // The handler returns object. A non-null result is unboxed as Text, so it has to
                // be a boxed Text.
                var result = onUnauthorizedAccess(exception);
                return result == null ? default(Text) : (Text)result;
            } catch (NotExistingFile exception) {
                if (onNotExistingFile == null) { throw; }
                var result = onNotExistingFile(exception);
                return result == null ? default(Text) : (Text)result;
            } catch (OperationCanceledException) {
                // Cancellation is logged at Info level and rethrown unwrapped, unlike the
                // Error-level fatal path below.
                LogInfo("ReadTextFromFile has been cancelled.");
                throw;
            } catch (FunctionFatalError) {
                LogError("ReadTextFromFile failed due to other function failure.");
                throw;
            } catch (Exception exception) {
                LogError("ReadTextFromFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The delegate is bound to this instance and its Log delegate.
        /// </summary>
        public ReadTextFromFileDelegate GetDelegate() {
            return DelegateExecute;
        }

        /// <summary>
        /// With Autofac's default lifetime, each resolution of ReadTextFromFileDelegate builds a
        /// new reader from the three logging delegates.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder) {
            builder.Register(context =>
            {
                var service = new ReadTextFromFile(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
                   );
                return service.GetDelegate();
            });
        }

        void LogTrace(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
