/*
 * Works out where an app's current metadata file lives. If the app sets its own override file
 * name, that name is used, and otherwise the shared AppMetaDataFilePaths.Current name is used;
 * either is joined onto the app's directory by CombinePath. RegisterInContainer has Autofac build
 * the class and expose only the delegate from GetDelegate. DelegateExecute logs and rethrows
 * cancellation and FunctionFatalError, and logs every other exception and wraps it in
 * FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppMetaDataFilePath
    {
        public CombinePathDelegate CombinePath { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppMetaDataFilePath(CombinePathDelegate combinePath, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
		{
			Assert.IsNotNull(combinePath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CombinePath = combinePath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// No handler callback is taken, so any failure other than cancellation reaches the caller
        /// as a FunctionFatalError.
        /// </summary>
        private Path DelegateExecute(App app)
		{
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppMetaDataFilePath has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppMetaDataFilePath failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppMetaDataFilePath finished with fatal error.", exception);
                // The caught exception is passed into FunctionFatalError, so its details stay
                // reachable from the wrapper.
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppMetaDataFilePathDelegate GetDelegate()
		{
            return DelegateExecute;
		}

	    public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetAppMetaDataFilePathDelegate>(context =>
            {
                var function = new GetAppMetaDataFilePath(
                    context.Resolve<CombinePathDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        private Path Execute(App app)
        {
            // Read once into a local so the null test and the Value access below work on the same
            // value.
            var overrideMetaDataFileName = app.OverrideMetaDataFileName;

            // The override replaces the current file name rather than adding to it. With an
            // override set, the result is app.Path combined with that name only, and
            // AppMetaDataFilePaths.Current is not used.
            return overrideMetaDataFileName != null
                ? CombinePath(app.Path, new Path((string) overrideMetaDataFileName.Value))
                : CombinePath(app.Path, new Path(AppMetaDataFilePaths.Current));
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
