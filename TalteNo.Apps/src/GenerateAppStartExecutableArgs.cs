/*
 * Builds the extra command-line argument used to start an app. On Linux64 and Osx64 it looks for
 * an app metadata file under the app's path and, if one exists, returns an argument naming it. On
 * other platforms, or when no file is found, it returns null. Platform detection, path joining and
 * file checks all come through injected delegates. DelegateExecute adds logging, a log region and
 * exception translation around Execute. RegisterInContainer publishes GetDelegate's result through
 * Autofac as a GenerateAppStartExecutableArgsDelegate.
 */
namespace TalteNo.Apps
{
    using Autofac;
    using TalteNo.Core;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    public delegate Text? GenerateAppStartExecutableArgsDelegate(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);
    
    public class GenerateAppStartExecutableArgs
    {
        /// <summary>
        /// Every platform type other than Linux64 and Osx64 skips the block below and gets null
        /// without any file check.
        /// </summary>
        private Text? Execute(App app) 
        {
            var platformType = GetCurrentPlatformType();

            if(platformType == PlatformType.Linux64 || platformType == PlatformType.Osx64)
            {
                // This stays null until a metadata file is found, and the null check below decides
                // whether any argument is produced at all.
                string metaDataFilePath = null;

                // The current metadata path takes priority. Deprecated paths are checked only when
                // the current one is missing under app.Path.
                if(DoesFileExist(CombinePath(app.Path, new Path(AppMetaDataFilePaths.Current)), null))
                {
                    metaDataFilePath = AppMetaDataFilePaths.Current;
                }
                else
                {
                    // Deprecated paths are tried in their listed order, and break stops at the
                    // first one that exists. For example, if the current path and the first
                    // deprecated path are both missing but the second exists, the second is chosen
                    // and no later entries are checked.
                    foreach(string deprecatedPath in AppMetaDataFilePaths.Deprecated)
                    {
                        if(DoesFileExist(CombinePath(app.Path, new Path(deprecatedPath)), null))
                        {
                            metaDataFilePath = deprecatedPath;

                            break;
                        }
                    }
                }

                if(metaDataFilePath != null)
                {
                    // The argument carries the metadata path as listed, relative, not the combined
                    // path that was checked. It consists of the fixed option text, one space, then
                    // that path.
                    return new Text("+patcher-data-location " + metaDataFilePath);
                }
            }

            return null;
        }

        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType {get;}
        public CombinePathDelegate CombinePath {get;}
        public DoesFileExistDelegate DoesFileExist { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GenerateAppStartExecutableArgs(
            GetCurrentPlatformTypeDelegate getCurrentPlatformType,
            CombinePathDelegate combinePath,
            DoesFileExistDelegate doesFileExist,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getCurrentPlatformType);
            Assert.IsNotNull(combinePath);
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetCurrentPlatformType = getCurrentPlatformType;
            CombinePath = combinePath;
            DoesFileExist = doesFileExist;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The null check on app sits before the try, so it is not logged or wrapped. Every catch
        /// closes the log region, because no finally does. UnauthorizedAccess is passed to the
        /// caller's handler, whose value is cast and returned, and is rethrown when the handler is
        /// null. Cancellation and FunctionFatalError pass through unchanged. Any other exception is
        /// logged with its details and rethrown wrapped in FunctionFatalError.
        /// </summary>
        private Text? DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            LogInfo("Executing GenerateAppStartExecutableArgs...");
            LogTrace("app = " + app);

            try
            {
                BeginLogRegion(true);

                Text? result = Execute(app);

                EndLogRegion(true);

                LogTrace("result = " + result);

                LogInfo("GenerateAppStartExecutableArgs finished: success.");

                return result;
            }
            catch (UnauthorizedAccess exception)
            {
                EndLogRegion(true);

                LogInfo("GenerateAppStartExecutableArgs finished: UnauthorizedAccess.");

                if(onUnauthorizedAccess == null) throw;
        
                return (Text?) onUnauthorizedAccess(exception);
            }
            catch (System.OperationCanceledException)
            {
                EndLogRegion(true);
                LogInfo("GenerateAppStartExecutableArgs has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                EndLogRegion(true);
                LogError("GenerateAppStartExecutableArgs failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                EndLogRegion(true);
                LogError("GenerateAppStartExecutableArgs finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GenerateAppStartExecutableArgsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The delegate from GetDelegate is registered rather than the class. Its six dependencies,
        /// including the platform, path and file delegates, are resolved from the container when
        /// the lambda runs.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new GenerateAppStartExecutableArgs( 
                context.Resolve<GetCurrentPlatformTypeDelegate>(),
                context.Resolve<CombinePathDelegate>(),
                context.Resolve<DoesFileExistDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
            ).GetDelegate());
        }

        /// <summary>
        /// These helpers set only the level. The message and optional exception go into a
        /// LogMessage sent to the injected Log delegate.
        /// </summary>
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
