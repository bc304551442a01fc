/*
 * Treats a file as executable if the injected OSX check or, failing that, the injected ELF check
 * reports true. Both inner delegates are called with only a path, so their handler parameters take
 * their null defaults. Their UnauthorizedAccess or NotExistingFile therefore rethrows into this
 * class's DelegateExecute, which applies the handlers its own caller passed. Unexpected errors
 * come back from the inner checks already wrapped as FunctionFatalError; they are logged here and
 * passed on.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class IsFileUnixExecutable
    {
        bool Execute(Path path)
        {
            // The OSX check runs first. When it matches, the ELF check is skipped, and when it
            // throws, the ELF check never runs.
            if (IsFileOSXExecutable(path))
            {
                return true;
            }

            if (IsFileELFExecutable(path))
            {
                return true;
            }

            // Reached only when both inner delegates returned false.
            return false;
        }

        public IsFileELFExecutableDelegate IsFileELFExecutable { get; }
        public IsFileOSXExecutableDelegate IsFileOSXExecutable { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// RegisterInContainer resolves both inner checks from the container, so the registrations
        /// for IsFileELFExecutableDelegate and IsFileOSXExecutableDelegate must be in the builder
        /// before this delegate is resolved.
        /// </summary>
        public IsFileUnixExecutable(IsFileELFExecutableDelegate isFileELFExecutable, IsFileOSXExecutableDelegate isFileOSXExecutable, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(isFileELFExecutable);
            Assert.IsNotNull(isFileOSXExecutable);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            IsFileELFExecutable = isFileELFExecutable;
            IsFileOSXExecutable = isFileOSXExecutable;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        bool DelegateExecute(Path path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
        {
            // Validation comes before the try, so an invalid path is reported by Arg.IsValid
            // directly rather than through the handlers.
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

                // A null from the handler means false; otherwise the result is unboxed as bool. An
                // exception from the handler or from the cast leaves this catch without being
                // logged.
                object r = onUnauthorizedAccess(exception);
                return r != null && (bool) r;
            }
            catch (NotExistingFile exception)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                object r = onNotExistingFile(exception);
                return r != null && (bool) r;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(IsFileUnixExecutable)} has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // Reached when an inner check wrapped an unexpected error. Rethrowing keeps the
                // single FunctionFatalError that inner check built.
                LogError($"{nameof(IsFileUnixExecutable)} failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(IsFileUnixExecutable)} finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public IsFileUnixExecutableDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                    new IsFileUnixExecutable(context.Resolve<IsFileELFExecutableDelegate>(), context.Resolve<IsFileOSXExecutableDelegate>(),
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
