/*
 * Reports whether a file begins with any of five four-byte signatures at offset 0. It asks an
 * injected DoesFileMagicBytesMatch delegate about each signature in turn and stops at the first
 * match. GetDelegate exposes the result as an IsFileOSXExecutableDelegate. Its DelegateExecute
 * wrapper routes access and missing-file errors to optional handlers, logs and rethrows
 * cancellation and FunctionFatalError, and wraps every other exception in FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class IsFileOSXExecutable
    {
        // ReSharper disable StaticMemberInGenericType
        static readonly MagicBytes MachO32 = new MagicBytes(
            new byte[] {0xFE, 0xED, 0xFA, 0xCE}.AsImmutable(), new BytesCount(0));

        /// <summary>
        /// The forward-order, reversed and CAFEBABE signatures are all matched at offset 0.
        /// </summary>
        static readonly MagicBytes MachO64 = new MagicBytes(
            new byte[] {0xFE, 0xED, 0xFA, 0xCF}.AsImmutable(), new BytesCount(0));

        static readonly MagicBytes MachO32Reverse = new MagicBytes(
            new byte[] {0xCE, 0xFA, 0xED, 0xFE}.AsImmutable(), new BytesCount(0));

        static readonly MagicBytes MachO64Reverse = new MagicBytes(
            new byte[] {0xCF, 0xFA, 0xED, 0xFE}.AsImmutable(), new BytesCount(0));

        static readonly MagicBytes MachOCafeBabe = new MagicBytes(
            new byte[] {0xCA, 0xFE, 0xBA, 0xBE}.AsImmutable(), new BytesCount(0));

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below the five fields.
        /// Placed above them, it would copy default MagicBytes values whose IsValid is false. The
        /// order here is the order in which Execute tries the signatures.
        /// </summary>
        static readonly MagicBytes[] All =
        {
            MachO32,
            MachO64,
            MachO32Reverse,
            MachO64Reverse,
            MachOCafeBabe,
        };
        // ReSharper restore StaticMemberInGenericType

        private bool Execute(Path path)
        {
            // Makes at most five delegate calls per file. A file matching the second entry costs
            // two calls; a file matching none costs all five and yields false. An exception from
            // any call ends the loop and leaves the later signatures untried.
            foreach (MagicBytes magicBytes in All)
            {
                if (DoesFileMagicBytesMatch(path, magicBytes))
                {
                    return true;
                }
            }

            return false;
        }

        public DoesFileMagicBytesMatchDelegate DoesFileMagicBytesMatch { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public IsFileOSXExecutable(DoesFileMagicBytesMatchDelegate doesFileMagicBytesMatch, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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
            // A bad path fails here, outside the try, so it is neither logged nor wrapped.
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

                // Without a handler the UnauthorizedAccess propagates. With one, a null return
                // means false and a non-null return must be a boxed bool, because a failed cast
                // thrown inside this catch block bypasses the catches that follow.
                object r = onUnauthorizedAccess(exception);
                return r != null && (bool) r;
            }
            catch (NotExistingFile exception)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                // Same mapping for a missing file: a null from the handler gives false and a boxed
                // true gives true.
                object r = onNotExistingFile(exception);
                return r != null && (bool) r;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(IsFileOSXExecutable)} has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised by a dependency is logged here and passed on as is,
                // not wrapped again.
                LogError($"{nameof(IsFileOSXExecutable)} failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(IsFileOSXExecutable)} finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public IsFileOSXExecutableDelegate GetDelegate()
        {
            // Returns the instance method as the delegate, so this instance and its dependencies
            // live as long as anything holds that delegate.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                    new IsFileOSXExecutable(context.Resolve<DoesFileMagicBytesMatchDelegate>(),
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
