/*
 * Judges a file to be a Windows executable by its name alone: the file must exist and its path
 * must end in .exe, compared without regard to case. The contents are never read. Unlike the
 * signature checks it takes no match delegate, only the logging dependencies. Its DelegateExecute
 * wrapper sends UnauthorizedAccess and NotExistingFile to optional handlers and wraps other
 * failures in FunctionFatalError.
 */
using System;
using System.IO;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class IsFileWindowsExecutable
    {
        bool Execute(Path path)
        {
            try
            {
                var info = new FileInfo(path);

                // FileInfo.Exists is false for a directory as well as for a missing path, so a
                // directory path also raises NotExistingFile.
                if (!info.Exists)
                {
                    throw new NotExistingFile(path);
                }

                // Ordinal, case-insensitive suffix test: "SETUP.EXE" gives true, while
                // "setup.exe.bak" and "setup.com" give false.
                return path.Value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            }
            catch (UnauthorizedAccessException exception)
            {
                // Translates the framework exception into UnauthorizedAccess so DelegateExecute
                // can pass it to onUnauthorizedAccess. Other framework exceptions are not
                // translated and end up wrapped in FunctionFatalError.
                throw new UnauthorizedAccess(exception);
            }
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public IsFileWindowsExecutable(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        bool DelegateExecute(Path path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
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

                object r = onUnauthorizedAccess(exception);
                return r != null && (bool) r;
            }
            catch (NotExistingFile exception)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                // A NotExistingFile thrown by Execute lands here. With a handler, a null result
                // becomes false and a boxed bool is returned as it is.
                object r = onNotExistingFile(exception);
                return r != null && (bool) r;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(IsFileWindowsExecutable)} has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(IsFileWindowsExecutable)} failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(IsFileWindowsExecutable)} finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public IsFileWindowsExecutableDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Resolves only the three logging delegates, since this check takes no match delegate.
            builder.Register(context =>
                    new IsFileWindowsExecutable(
                        context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                        .GetDelegate()
            );
        }


        void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
