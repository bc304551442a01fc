/*
 * Checks whether a file starts with one fixed four-byte signature at offset 0 by handing that
 * signature to an injected DoesFileMagicBytesMatch delegate. Callers use the check through the
 * delegate from GetDelegate or the container registration. Its DelegateExecute wrapper sends
 * access and missing-file errors to optional handlers, logs and rethrows cancellation and
 * FunctionFatalError, and logs and wraps every other exception in FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class IsFileELFExecutable
    {
        // ReSharper disable StaticMemberInGenericType
        static readonly MagicBytes MagicBytes = new MagicBytes(
            new byte[] {0x7F, 0x45, 0x4C, 0x46}.AsImmutable(), new BytesCount(0));
        // ReSharper restore StaticMemberInGenericType

        bool Execute(Path path)
        {
            // Exceptions from the match delegate, such as UnauthorizedAccess or NotExistingFile,
            // are not caught here and go up to DelegateExecute.
            if (DoesFileMagicBytesMatch(path, MagicBytes))
            {
                return true;
            }

            return false;
        }

        public DoesFileMagicBytesMatchDelegate DoesFileMagicBytesMatch { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public IsFileELFExecutable(DoesFileMagicBytesMatchDelegate doesFileMagicBytesMatch, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(doesFileMagicBytesMatch);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesFileMagicBytesMatch = doesFileMagicBytesMatch;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        bool DelegateExecute(Path path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
        {
            // Path validation sits outside the try, so anything Arg.IsValid throws for a bad path
            // reaches the caller without being logged or wrapped in FunctionFatalError.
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

                // The handler decides the answer: null gives false and a boxed true gives true. A
                // non-null result that is not a bool makes the cast throw, and because that throw
                // happens inside a catch block it skips the logging and wrapping below.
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
                LogInfo($"{nameof(IsFileELFExecutable)} has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // Rethrown unchanged, so a FunctionFatalError from the match delegate is not
                // wrapped a second time.
                LogError($"{nameof(IsFileELFExecutable)} failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                // Any other type, say an IOException, is logged here and comes out as a
                // FunctionFatalError holding the original exception.
                LogError($"{nameof(IsFileELFExecutable)} finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public IsFileELFExecutableDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory for IsFileELFExecutableDelegate rather than for the class. With
            // Autofac's default lifetime, each resolve builds a new instance from the four
            // resolved dependencies.
            builder.Register(context =>
                    new IsFileELFExecutable(context.Resolve<DoesFileMagicBytesMatchDelegate>(),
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
