/*
 * Builds the full paths of every deprecated metadata file name for an app by joining each name in
 * AppMetaDataFilePaths.Deprecated onto the app's directory through the injected CombinePath. The
 * class is used as a function: RegisterInContainer tells Autofac how to build it and hands out
 * only its GetDelegate result, so callers see a GetAppMetaDataDeprecatedFilePathsDelegate.
 * DelegateExecute wraps Execute in the shared error policy. Cancellation and an existing
 * FunctionFatalError pass through after a log line, and any other exception is logged and wrapped
 * in a new FunctionFatalError.
 */
using System;
using System.Linq;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppMetaDataDeprecatedFilePaths
    {
        public CombinePathDelegate CombinePath { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppMetaDataDeprecatedFilePaths(CombinePathDelegate combinePath, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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
        /// The argument check runs before the try, so a null app fails without being logged or
        /// wrapped.
        /// </summary>
        private ImmutableArray<Path> DelegateExecute(App app)
		{
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppMetaDataDeprecatedFilePaths has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An error already wrapped by another function is rethrown as is, so the catch-all
                // below does not wrap it a second time.
                LogError("GetAppMetaDataDeprecatedFilePaths failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppMetaDataDeprecatedFilePaths finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppMetaDataDeprecatedFilePathsDelegate GetDelegate()
		{
            return DelegateExecute;
		}

	    public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The four delegates are resolved each time this factory runs. No lifetime is set
            // here, so under Autofac's default each resolve builds a new instance.
            builder.Register<GetAppMetaDataDeprecatedFilePathsDelegate>(context =>
            {
                var function = new GetAppMetaDataDeprecatedFilePaths(
                    context.Resolve<CombinePathDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        private ImmutableArray<Path> Execute(App app)
        {
            // Order follows AppMetaDataFilePaths.Deprecated, with one path per name. With two
            // names the result holds two paths in the same order, and an empty list gives an empty
            // array.
            return AppMetaDataFilePaths.Deprecated
                .Select(name => CombinePath(app.Path, new Path(name)))
                .AsImmutable();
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
