/*
 * Reports whether a directory exists at a path, through a delegate obtained from the container.
 * Execute reads DirectoryInfo.Exists and turns an access exception into UnauthorizedAccess.
 * DelegateExecute validates the path, lets a caller's handler supply the answer in that case, and
 * logs and wraps other failures in FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class DoesDirExist
    {
        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DoesDirExist(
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

        private bool Execute(Path path)
        {
            try
            {
                // DirectoryInfo.Exists gives false, not an exception, when nothing exists at the
                // path or when the path names a file.
                return new System.IO.DirectoryInfo((string) path).Exists;
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccess(e);
            }
        }

        /// <summary>
        /// Unlike the delete functions, the handler here returns a value, and that value becomes
        /// the answer.
        /// </summary>
        private bool DelegateExecute(
            Path path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsValid(path, "path");

            try
            {
                return Execute(path);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    // With no handler, UnauthorizedAccess reaches the caller unchanged rather than
                    // being wrapped.
                    throw;
                }
                else
                {
                    object result = onUnauthorizedAccess.Invoke(e);
                    // A null result from the handler gives false; any other result is cast to
                    // bool. A handler returning, say, a string makes the cast throw
                    // InvalidCastException, which leaves from inside this catch block without
                    // being logged or wrapped.
                    return result != null ? (bool) result : false;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DoesDirExist has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DoesDirExist failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are logged with their details and wrapped in
                // FunctionFatalError.
                LogError("DoesDirExist finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="DoesDirExistDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="DoesDirExistDelegate"/> delegate wrapping this class method.</returns>
        public DoesDirExistDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                new DoesDirExist(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
