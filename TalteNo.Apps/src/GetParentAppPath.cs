/*
 * Computes the parent of an app path by converting it to a general Path, asking the injected
 * GetParentPath delegate, and converting the answer back. RegisterInContainer builds the class
 * from four container-resolved delegates, and callers only see the delegate returned by
 * GetDelegate. DelegateExecute validates the argument and runs Execute. It logs failures through
 * Log and wraps unexpected exceptions in FunctionFatalError.
 */
namespace TalteNo.Apps
{
    using System;
    using Autofac;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    public class GetParentAppPath
    {
        /// <summary>
        /// All four delegates must be non-null; Assert.IsNotNull checks each one before it is
        /// stored.
        /// </summary>
        public GetParentAppPath(GetParentPathDelegate getParentPath, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            {
                Assert.IsNotNull(getParentPath);
                Assert.IsNotNull(log);
                Assert.IsNotNull(beginLogRegion);
                Assert.IsNotNull(endLogRegion);
            }
            GetParentPath = getParentPath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public GetParentPathDelegate GetParentPath { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Round-trips through string in both directions: the AppPath is cast to string to build a
        /// Path, and the parent Path is cast back to string for the new AppPath.
        /// </summary>
        private AppPath? Execute(AppPath path)
        {
            Path? parentPath = GetParentPath(new Path((string)path));

            // A null parent from GetParentPath is passed on as a null AppPath instead of being
            // converted.
            if (parentPath == null)
            {
                return null;
            }

            Path? result = parentPath;

            return new AppPath((string)result);
        }

        private AppPath? DelegateExecute(AppPath path)
        {
            // Arg.IsValid runs before the try, so whatever it throws reaches the caller without
            // being logged or wrapped in FunctionFatalError.
            Arg.IsValid(path, nameof(path));
            try
            {
                return Execute(path);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetParentAppPath has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetParentAppPath failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                LogError("GetParentAppPath finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        public GetParentAppPathDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new GetParentAppPath(context.Resolve<GetParentPathDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
