/*
 * Resolves the file path for one step of an app action. It first runs the injected action-level
 * template evaluator, then puts the action's temporary directory in place of the {tempDirPath}
 * placeholder, then normalises separators again. As with the other functions here, the delegate
 * from GetDelegate validates the three arguments and runs Execute. It logs unexpected failures and
 * wraps them in FunctionFatalError, while cancellation and any FunctionFatalError coming from the
 * inner evaluator pass through unwrapped.
 */
using System;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using Autofac;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// The delegate for the EvaluateAppActionStepFilePathTemplate.
    /// </summary>
    public class EvaluateAppActionStepFilePathTemplate
    {
        private Path Execute(App app, Path appActionTempDirPath, Text appActionStepFilePathTemplate)
        {
            // The order matters: the temp dir is inserted after the action-level evaluator has
            // run, so only this second separator pass normalises the temp dir text. Example: the
            // template {tempDirPath}\setup.exe comes back from the evaluator as
            // {tempDirPath}/setup.exe. With a temp dir string of C:\Temp\a1 it becomes
            // C:\Temp\a1/setup.exe, and finally C:/Temp/a1/setup.exe.
            return new Path(EvaluateAppActionFilePathTemplate(app, appActionStepFilePathTemplate).Value
                .Replace(@"{tempDirPath}", (string) appActionTempDirPath)
                .Replace('\\', '/').TrimEnd('/'));
        }

        /// <summary>
        /// When this is supplied by EvaluateAppActionFilePathTemplate.RegisterInContainer, it is
        /// that class's wrapped delegate, so its failures arrive here already as FunctionFatalError
        /// and are rethrown without a second wrap.
        /// </summary>
        public EvaluateAppActionFilePathTemplateDelegate EvaluateAppActionFilePathTemplate { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public EvaluateAppActionStepFilePathTemplate(EvaluateAppActionFilePathTemplateDelegate evaluateAppActionFilePathTemplate, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(evaluateAppActionFilePathTemplate);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            EvaluateAppActionFilePathTemplate = evaluateAppActionFilePathTemplate;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The temp dir path and the template must both pass Arg.IsValid before anything runs,
        /// while app only has to be non-null. These checks sit outside the try block, so their
        /// failures are not logged here.
        /// </summary>
        private Path DelegateExecute(App app, Path appActionTempDirPath, Text appActionStepFilePathTemplate)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionTempDirPath, nameof(appActionTempDirPath));
            Arg.IsValid(appActionStepFilePathTemplate, nameof(appActionStepFilePathTemplate));

            try
            {
                return Execute(app, appActionTempDirPath, appActionStepFilePathTemplate);
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(EvaluateAppActionStepFilePathTemplate)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Covers failures from the inner path evaluator, which have already been logged
                // and wrapped there.
                LogError($"{nameof(EvaluateAppActionStepFilePathTemplate)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(EvaluateAppActionStepFilePathTemplate)} finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

        }

        public EvaluateAppActionStepFilePathTemplateDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // This resolves EvaluateAppActionFilePathTemplateDelegate, so that function must be
            // registered in the same container before this delegate can be built.
            builder.Register(context => new EvaluateAppActionStepFilePathTemplate
                (context.Resolve<EvaluateAppActionFilePathTemplateDelegate>(),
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
