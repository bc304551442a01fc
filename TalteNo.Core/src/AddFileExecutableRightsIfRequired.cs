/*
 * Makes a file executable on POSIX platforms by running /bin/chmod +x on it, and exposes that step
 * as a delegate for the container. RegisterInContainer builds an instance from resolved delegates
 * and registers GetDelegate's result, so callers only ever hold DelegateExecute. DelegateExecute
 * validates the path and runs Execute, then routes failures to optional handlers or wraps them in
 * FunctionFatalError.
 */
using Autofac;
using TalteNo.Core.CSharp;
using System;
using System.Diagnostics;

namespace TalteNo.Core.IO
{
    public class AddFileExecutableRightsIfRequired
    {
        private static readonly Path ChmodPath = new Path("/bin/chmod");

        private void Execute(Path path)
        {
            // IsPosix is true only for Linux64, Linux32 and Osx64, so for any other platform the
            // method returns before any file check.
            PlatformType platformType = GetCurrentPlatformType();
            if (!platformType.IsPosix())
            {
                return;
            }

            // A missing chmod fails this assertion here, before Process.Start is reached.
            Assert.IsTrue(
                DoesFileExist(
                    ChmodPath,
                    e =>
                        new UnpredictedCondition("/bin/chmod should be accessible")
                ),
                "doesBinChmodExist"
            );

            // Permission is added only when this delegate returns true, and otherwise the file is
            // left as it is. Both of its handlers are passed as null.
            if (!IsFileUnixExecutable(path, null, null))
            {
                return;
            }

            // Embedded double quotes are escaped so the path stays one argument: a path a"b yields
            // the arguments +x "a\"b". Setting UseShellExecute to false starts chmod directly, not
            // through a shell.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = ChmodPath,
                    Arguments = string.Format("+x \"{0}\"", ((string)path).Replace("\"", "\\\"")),
                    UseShellExecute = false
                }
            };

            process.Start();
            process.WaitForExit();
            // ExitCode is read only after WaitForExit. A nonzero code raises
            // InvalidOperationException, which DelegateExecute logs and wraps in
            // FunctionFatalError.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(string.Format("chmod exited with code {0}.", process.ExitCode));
            }
        }

        public IsFileUnixExecutableDelegate IsFileUnixExecutable { get; }

        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType { get; }

        public DoesFileExistDelegate DoesFileExist { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public AddFileExecutableRightsIfRequired(
            IsFileUnixExecutableDelegate isFileUnixExecutable,
            GetCurrentPlatformTypeDelegate getCurrentPlatformType,
            DoesFileExistDelegate doesFileExist,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // All six dependencies must be non-null, and AssemblyModule supplies no-op log
            // delegates so these assertions pass.
            Assert.IsNotNull(isFileUnixExecutable);
            Assert.IsNotNull(getCurrentPlatformType);
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            IsFileUnixExecutable = isFileUnixExecutable;
            GetCurrentPlatformType = getCurrentPlatformType;
            DoesFileExist = doesFileExist;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null whenever it does not throw. Any exception from Arg.IsValid escapes unlogged
        /// and unwrapped because that call runs before the try. An exception thrown by a handler
        /// leaves its catch block without reaching the later clauses.
        /// </summary>
        private object DelegateExecute(
            Path path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingFile> onNotExistingFile)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                Execute(path);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the typed exception is rethrown unlogged, so callers can still
                // catch UnauthorizedAccess.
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
            catch (OperationCanceledException)
            {
                LogInfo("AddFileExecutableRightsIfRequired has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures already wrapped by another function are rethrown unchanged, so they are
                // never wrapped twice.
                LogError("AddFileExecutableRightsIfRequired failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                LogError("AddFileExecutableRightsIfRequired finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Gets the delegate object for this operation.
        /// </summary>
        /// <returns>AddFileExecutableRightsIfRequired delegate.</returns>
        public AddFileExecutableRightsIfRequiredDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers AddFileExecutableRightsIfRequired in a specified container builder.
        /// </summary>
        /// <param name="builder">Container builder to register in.</param>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The container serves AddFileExecutableRightsIfRequiredDelegate. Under Autofac's
            // default lifetime, each resolution constructs a new instance with freshly resolved
            // dependencies.
            builder.Register(context => new AddFileExecutableRightsIfRequired(
                context.Resolve<IsFileUnixExecutableDelegate>(),
                context.Resolve<GetCurrentPlatformTypeDelegate>(),
                context.Resolve<DoesFileExistDelegate>(),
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
