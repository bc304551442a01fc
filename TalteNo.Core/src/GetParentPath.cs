using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class GetParentPath
    {
        /// <summary>
        /// Returns the parent folder with forward slashes and no trailing slash, or null for a root,
        /// a path right under a root or a bare name. For example, "C:\a\b.txt" gives "C:/a".
        /// </summary>
        private Path? Execute(Path path)
        {
            string parentDir = System.IO.Path.GetDirectoryName((string) path);

            // GetDirectoryName gives null for a root and an empty string for a name without a
            // folder part. Both count as having no parent.
            if (string.IsNullOrEmpty(parentDir))
            {
                return null;
            }

            // Separators are normalised so that the Path values produced here compare alike on
            // every platform.
            parentDir = parentDir.Replace('\\', '/');
            // A root such as "/" or "C:/" is no valid Path, and trimming it would leave an empty
            // string or a bare drive name, so a path right under a root has no parent either.
            if (parentDir == System.IO.Path.GetPathRoot(parentDir))
            {
                return null;
            }

            parentDir = parentDir.TrimEnd('/');

            return new Path(parentDir);
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetParentPath(
            LogDelegate log, 
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The path is validated before the call. Unexpected errors become FunctionFatalError, and
        /// cancellation and inner fatal errors pass through after logging.
        /// </summary>
        private Path? DelegateExecute(Path path)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(path);
            }
            catch (OperationCanceledException) 
            {
                LogInfo("GetParentPath has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) 
            {
                LogError("GetParentPath failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetParentPath finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetParentPathDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var getParentPath = new GetParentPath(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return getParentPath.GetDelegate();
            });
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
