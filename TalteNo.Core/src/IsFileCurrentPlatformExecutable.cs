/*
 * Tells whether a file is an executable for the platform the program runs on. It asks
 * GetCurrentPlatformType for the platform and passes the file to the matching Windows, OSX or ELF
 * check. It is exposed as an IsFileCurrentPlatformExecutableDelegate built through Autofac. The
 * wrapper gives UnauthorizedAccess and NotExistingFile to caller-supplied handlers and rethrows
 * when a handler is null. Other unexpected failures are logged and wrapped in FunctionFatalError.
 */
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class IsFileCurrentPlatformExecutable
    {
        /// <summary>
        /// The platform is read on every call, not cached at construction.
        /// </summary>
        private bool Execute(Path path)
        {
            PlatformType type = GetCurrentPlatformType();

            switch (type)
            {
                // Both Linux word sizes use the ELF check, and both Windows ones use the Windows
                // check.
                case PlatformType.Linux64:
                case PlatformType.Linux32:
                    // Both handlers of the inner check are passed as null. Any UnauthorizedAccess
                    // or NotExistingFile that escapes it is caught in DelegateExecute and reaches
                    // the handlers given there.
                    return IsFileELFExecutable(path, null, null);

                case PlatformType.Osx64:
                    return IsFileOSXExecutable(path, null, null);

                case PlatformType.Win64:
                case PlatformType.Win32:
                    return IsFileWindowsExecutable(path, null, null);

                // Any PlatformType value other than the five listed cases is raised as
                // UnpredictedCondition carrying the value's name.
                default:
                    throw new UnpredictedCondition(type.ToString());
            }

        }

        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType { get; }
        public IsFileWindowsExecutableDelegate IsFileWindowsExecutable { get; }
        public IsFileOSXExecutableDelegate IsFileOSXExecutable { get; }
        public IsFileELFExecutableDelegate IsFileELFExecutable { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public IsFileCurrentPlatformExecutable(
            GetCurrentPlatformTypeDelegate getCurrentPlatformType,
            IsFileWindowsExecutableDelegate isFileWindowsExecutable,
            IsFileOSXExecutableDelegate isFileOSXExecutable,
            IsFileELFExecutableDelegate isFileELFExecutable,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getCurrentPlatformType);
            Assert.IsNotNull(isFileWindowsExecutable);
            Assert.IsNotNull(isFileOSXExecutable);
            Assert.IsNotNull(isFileELFExecutable);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetCurrentPlatformType = getCurrentPlatformType;
            IsFileWindowsExecutable = isFileWindowsExecutable;
            IsFileOSXExecutable = isFileOSXExecutable;
            IsFileELFExecutable = isFileELFExecutable;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private bool DelegateExecute(Path path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
        {
            // Path validation runs before the try, so an invalid path escapes unlogged and
            // unwrapped.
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

                // The handler's object is read as a nullable bool, so a null result makes the call
                // return false.
                return (bool?)onUnauthorizedAccess(exception) ?? false;
            }
            catch (NotExistingFile exception)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                // A missing file follows the same rule. For example, a handler returning true
                // makes the call report the file as executable.
                return (bool?)onNotExistingFile(exception) ?? false;
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("IsFileCurrentPlatformExecutable has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError here arrives already wrapped from one of the called
                // delegates, so it is logged and rethrown as is rather than wrapped again.
                LogError("IsFileCurrentPlatformExecutable failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                LogError("IsFileCurrentPlatformExecutable finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public IsFileCurrentPlatformExecutableDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registered as a factory for the delegate type, so consumers resolve
            // IsFileCurrentPlatformExecutableDelegate. Each resolution builds an instance from the
            // four platform delegates and the log delegates.
            builder.Register(context =>
            {
                var isFileCurrentPlatformExecutable = new IsFileCurrentPlatformExecutable(
                    context.Resolve<GetCurrentPlatformTypeDelegate>(),
                    context.Resolve<IsFileWindowsExecutableDelegate>(),
                    context.Resolve<IsFileOSXExecutableDelegate>(),
                    context.Resolve<IsFileELFExecutableDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return isFileCurrentPlatformExecutable.GetDelegate();
            });
        }

        private void LogTrace(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
