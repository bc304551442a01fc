/*
 * Turns an app action's file path template into a concrete path: on Windows platforms it fills in
 * system-directory placeholders, and on every platform it normalises separators. Callers reach it
 * only through the delegate returned by GetDelegate, which is what the container registration
 * exposes. That wrapper checks the arguments, runs Execute, and logs unexpected failures before
 * converting them into FunctionFatalError. The platform query and the log sink are injected once
 * through the constructor and kept for the lifetime of the instance.
 */
using System;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using Autofac;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// The delegate for the EvaluateAppActionFilePathTemplate.
    /// </summary>
    public class EvaluateAppActionFilePathTemplate
    {
        private Path Execute(App app, Text appActionFilePathTemplate)
        {
            string filePathTemplate = appActionFilePathTemplate.Value;

            PlatformType platform = GetCurrentPlatformType();
            // Placeholders are substituted only when the injected platform query reports Win32 or
            // Win64. On any other platform they stay in the path literally, and only the separator
            // normalisation below applies.
            if (platform == PlatformType.Win32 || platform == PlatformType.Win64)
            {
                // {%CSIDL_SYSTEM%} is built from WINDIR plus "/System32" rather than from a
                // variable of its own. If WINDIR is unset, GetEnvironmentVariable returns null:
                // {%WINDIR%} is then removed, and {%CSIDL_SYSTEM%} becomes just "/System32".
                filePathTemplate = filePathTemplate.Replace("{%WINDIR%}", Environment.GetEnvironmentVariable("WINDIR"))
                    .Replace("{%CSIDL_SYSTEM%}", Environment.GetEnvironmentVariable("WINDIR") + "/System32");
            }

            // Backslashes become forward slashes and every trailing slash is dropped, so
            // separators coming from the template and from WINDIR end up uniform. Example: with
            // WINDIR = C:\Windows, the template {%CSIDL_SYSTEM%}\drivers\ first becomes
            // C:\Windows/System32\drivers\ and then C:/Windows/System32/drivers.
            return new Path(filePathTemplate.Replace('\\','/').TrimEnd('/'));
        }

        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All four dependencies are asserted non-null here, so later calls through the delegate
        /// use them without further checks.
        /// </summary>
        public EvaluateAppActionFilePathTemplate(GetCurrentPlatformTypeDelegate getCurrentPlatformType, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getCurrentPlatformType);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetCurrentPlatformType = getCurrentPlatformType;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Arguments are checked before the try block, so whatever these checks throw reaches the
        /// caller as it is, neither logged nor wrapped.
        /// </summary>
        private Path DelegateExecute(App app, Text appActionFilePathTemplate)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionFilePathTemplate, nameof(appActionFilePathTemplate));

            try
            {
                return Execute(app, appActionFilePathTemplate);
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(EvaluateAppActionFilePathTemplate)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError has already been logged and wrapped by another function's
                // wrapper, so it is rethrown unchanged instead of being wrapped twice.
                LogError($"{nameof(EvaluateAppActionFilePathTemplate)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and wrapped. Callers therefore
                // see only cancellation, which passes through, or FunctionFatalError.
                LogError($"{nameof(EvaluateAppActionFilePathTemplate)} finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

        }

        public EvaluateAppActionFilePathTemplateDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Only the delegate is registered, not the class. Each time the container runs this
            // lambda it builds a new instance from the resolved dependencies and returns that
            // instance's delegate, so consumers depend on
            // EvaluateAppActionFilePathTemplateDelegate.
            builder.Register(context => new EvaluateAppActionFilePathTemplate
                (context.Resolve<GetCurrentPlatformTypeDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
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
