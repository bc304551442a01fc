/*
 * Performs a download-file step. It resolves the target path from the step's template and the
 * action's temp dir, then tries the step's file sources in order until one download succeeds.
 * Before each attempt, any file already at the target path is deleted. A WebException from one
 * source is logged as a warning and the next source is tried, and if none succeeds only the error
 * from the last source is thrown. The public delegate adds argument checks, the optional
 * UnauthorizedAccess handler, and the shared logging and FunctionFatalError wrapping.
 */
using System;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using Autofac;
using TalteNo.Core.IO;
using System.Net;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// The delegate for the ExecuteAppActionDownloadFileStep.
    /// </summary>
    public class ExecuteAppActionDownloadFileStep
    {
        private void Execute(App app, Path appActionTempDirPath, AppRemoteActionDownloadFileStepInfo appActionDownloadFileStepInfo)
        {
            // The path is computed once and reused for every source, so all attempts write to the
            // same file.
            var filePath = EvaluateAppActionStepFilePathTemplate(app, appActionTempDirPath,
                appActionDownloadFileStepInfo.FilePathTemplate);

            // Holds the error of the most recent attempt only. It is reset on success, so after
            // the loop it is non-null exactly when the last source tried has failed.
            Exception lastDownloadException = null;

            // Sources are tried in list order. Example with sources A, B and C: if A throws a
            // WebException and B succeeds, A is only logged, C is never tried, and nothing is
            // thrown. If all three fail, A and B are only logged and C's exception is thrown. With
            // no sources, nothing is downloaded and the method returns without error.
            foreach (var fileSource in appActionDownloadFileStepInfo.FileSources)
            {
                try
                {
                    // Clearing the target before each attempt ensures that a file left by an
                    // earlier attempt or an earlier run is gone when the new download starts.
                    if (DoesFileExist(filePath, null))
                    {
                        DeleteFile(filePath, null, notExistingFile => { });
                    }
                }
                catch (Exception e)
                {
                    // Deletion errors other than UnauthorizedAccessException are ignored, and the
                    // download is attempted anyway. An UnauthorizedAccessException leaves the loop
                    // at once, and no further sources are tried.
                    if (e is UnauthorizedAccessException)
                    {
                        throw;
                    }
                }

                try
                {
                    // A new WebClient is created for each attempt and disposed right after it, so
                    // no client state carries over from one source to the next.
                    using (WebClient webClient = new WebClient())
                    {
                        // Only WebException is caught below. Any other exception from this call
                        // ends the loop immediately, skips the remaining sources, and reaches
                        // DelegateExecute.
                        webClient.DownloadFile((string) fileSource, (string) filePath);
                    }

                    lastDownloadException = null;
                }
                catch (WebException e)
                {
                    LogWarning($"Downloading file from source {fileSource} failed.", e);
                    lastDownloadException = e;
                    continue;
                }

                // Reached only after a successful download, and it ends the search.
                break;
            }

            if (lastDownloadException != null)
            {
                // The last WebException goes on to DelegateExecute, which logs it as a fatal error
                // and wraps it in FunctionFatalError.
                throw lastDownloadException;
            }
        }

        public EvaluateAppActionStepFilePathTemplateDelegate EvaluateAppActionStepFilePathTemplate { get; }

        public DoesFileExistDelegate DoesFileExist { get; }
        public DeleteFileDelegate DeleteFile { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public ExecuteAppActionDownloadFileStep(EvaluateAppActionStepFilePathTemplateDelegate evaluateAppActionStepFilePathTemplate, DoesFileExistDelegate doesFileExist, DeleteFileDelegate deleteFile, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(evaluateAppActionStepFilePathTemplate);
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(deleteFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            EvaluateAppActionStepFilePathTemplate = evaluateAppActionStepFilePathTemplate;
            DoesFileExist = doesFileExist;
            DeleteFile = deleteFile;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null on success, and also when onUnauthorizedAccess has handled an
        /// UnauthorizedAccess. Without a handler, that exception is rethrown from its own catch
        /// clause, unlogged and unwrapped.
        /// </summary>
        private object DelegateExecute(App app, Path appActionTempDirPath, AppRemoteActionDownloadFileStepInfo appActionDownloadFileStepInfo, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionTempDirPath, nameof(appActionTempDirPath));
            Arg.IsValid(appActionDownloadFileStepInfo, nameof(appActionDownloadFileStepInfo));

            try
            {
                Execute( app,
                     appActionTempDirPath,
                     appActionDownloadFileStepInfo);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(ExecuteAppActionDownloadFileStep)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(ExecuteAppActionDownloadFileStep)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(ExecuteAppActionDownloadFileStep)} finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

        }

        public ExecuteAppActionDownloadFileStepDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // This resolves the step path evaluator and the file existence and deletion delegates,
            // so all three must be registered in the same container.
            builder.Register(context => new ExecuteAppActionDownloadFileStep
                (context.Resolve<EvaluateAppActionStepFilePathTemplateDelegate>(),
                    context.Resolve<DoesFileExistDelegate>(),
                    context.Resolve<DeleteFileDelegate>(),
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
