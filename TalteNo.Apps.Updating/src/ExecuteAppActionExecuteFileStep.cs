/*
 * Runs one "execute file" step of an app action. It resolves the executable path through the
 * injected template evaluator, puts the action's temporary directory into each argument, starts
 * the process and blocks until the process exits. If the first start fails with native error code
 * 740, it retries once through the shell with the "runas" verb. DelegateExecute adds argument
 * checks and logging and turns unexpected exceptions into FunctionFatalError. GetDelegate and
 * RegisterInContainer expose only that wrapped method to the Autofac container.
 */
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace TalteNo.Apps.Updating
{
    public class ExecuteAppActionExecuteFileStep
    {
        private void Execute(App app, Path appActionTempDirPath, AppRemoteActionExecuteFileStepInfo appActionExecuteFileStepInfo)
        {
            // The file path goes through the injected evaluator, but the arguments below only get
            // the literal {tempDirPath} substitution.
            var filePath = EvaluateAppActionStepFilePathTemplate(app, appActionTempDirPath, appActionExecuteFileStepInfo.FilePathTemplate);

            // Every "{tempDirPath}" in each argument's Value is replaced. For example,
            // "/log={tempDirPath}\setup.log" with temp dir C:\T\A becomes "/log=C:\T\A\setup.log".
            // Select is lazy and runs when string.Join consumes it.
            var fileProcessArgs = appActionExecuteFileStepInfo.FileProcessArgsTemplate.Select(
                fileProcessArgTemplate => fileProcessArgTemplate.Value.Replace(@"{tempDirPath}", (string) appActionTempDirPath));

            // The arguments are joined with single spaces, in template order and as given, with no
            // quoting added. An empty template list gives an empty argument string.
            ProcessStartInfo processStartInfo = new ProcessStartInfo((string) filePath,
                string.Join(" ", fileProcessArgs));

            Process executeAppActionProcess;

            try
            {
                executeAppActionProcess = Process.Start(processStartInfo);
            }
            catch (Exception exception)
            {

                // Only a Win32Exception with native code 740 leads to a retry. Any other start
                // failure is rethrown unchanged and reaches DelegateExecute's handlers.
                if (exception is Win32Exception)
                {
                    Win32Exception win32Exception = (Win32Exception) exception;

                    if (win32Exception.NativeErrorCode == 740)
                    {
                        // The Verb only takes effect with shell execute, and "runas" asks Windows
                        // to start the program elevated. An exception from this second Start is
                        // not caught here.
                        processStartInfo.UseShellExecute = true;
                        processStartInfo.Verb = "runas";

                        executeAppActionProcess = Process.Start(processStartInfo);
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }

            // Blocks the calling thread until the child exits. The exit code is not read, so the
            // step completes no matter what the program returned.
            executeAppActionProcess.WaitForExit();
        }

        public EvaluateAppActionStepFilePathTemplateDelegate EvaluateAppActionStepFilePathTemplate { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public ExecuteAppActionExecuteFileStep(
            EvaluateAppActionStepFilePathTemplateDelegate evaluateAppActionStepFilePathTemplate,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(evaluateAppActionStepFilePathTemplate);

            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            EvaluateAppActionStepFilePathTemplate = evaluateAppActionStepFilePathTemplate;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Entry point behind the public delegate. It validates the inputs, runs Execute, and sorts
        /// failures so that cancellation passes through with an info log and everything else ends
        /// as FunctionFatalError.
        /// </summary>
        private object DelegateExecute(
            App app,
            Path appActionTempDirPath,
            AppRemoteActionExecuteFileStepInfo appActionExecuteFileStepInfo)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionTempDirPath, nameof(appActionTempDirPath));
            Arg.IsValid(appActionExecuteFileStepInfo, nameof(appActionExecuteFileStepInfo));

            try
            {
                Execute(app, appActionTempDirPath, appActionExecuteFileStepInfo);
                // The delegate signature returns object, so success is reported as null.
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("ExecuteAppActionExecuteFileStep has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested call is rethrown as is, so it is not wrapped
                // a second time.
                LogError("ExecuteAppActionExecuteFileStep failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception, including a failed process start, is logged with its
                // details and then wrapped.
                LogError("ExecuteAppActionExecuteFileStep finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public ExecuteAppActionExecuteFileStepDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers the delegate rather than the class, so consumers resolve
        /// ExecuteAppActionExecuteFileStepDelegate and get DelegateExecute bound to a newly built
        /// instance.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register((context) => new ExecuteAppActionExecuteFileStep(
                    context.Resolve<EvaluateAppActionStepFilePathTemplateDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// These helpers route every message through the injected Log delegate with a fixed
        /// severity. Only LogInfo and LogError are called in this class.
        /// </summary>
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
