/*
 * Computes the xxHash of one app file with a fixed seed and offers that as a
 * GetAppFilexxHashDelegate registered with Autofac. Execute runs the existence check first and
 * throws NotExistingAppFile when the file is absent. It then resolves the full path and hands it
 * to the injected hash provider. DelegateExecute validates the arguments and lets optional
 * handlers turn UnauthorizedAccess or NotExistingAppFile into a returned hash. It logs and
 * rethrows cancellation and FunctionFatalError, and wraps any other exception in
 * FunctionFatalError.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps
{
    /// <summary>
    /// Gets application file xxHash.
    /// </summary>
    public class GetAppFilexxHash
    {
        /// <summary>
        /// Gets a function that returns a value specifying whether an app file exists.
        /// </summary>
        public DoesAppFileExistDelegate DoesAppFileExist { get; }

        /// <summary>
        /// Gets full path of the app entry.
        /// </summary>
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        /// <summary>
        /// Gets xxHash calculator.
        /// </summary>
        public GetFilexxHashDelegate GetFilexxHash { get; }

        /// <summary>
        /// Gets a logging function.
        /// </summary>
        public LogDelegate Log { get; }

        /// <summary>
        /// Gets an opening log region function.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        /// <summary>
        /// Gets an closing log region function.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Dependencies are checked with Assert.IsNotNull before being stored. They are then shared
        /// by every call through the returned delegate.
        /// </summary>
        public GetAppFilexxHash([NotNull] DoesAppFileExistDelegate doesAppFileExist, [NotNull] GetAppEntryFullPathDelegate getAppEntryFullPath, [NotNull] GetFilexxHashDelegate getFilexxHash, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(doesAppFileExist);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(getFilexxHash);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesAppFileExist = doesAppFileExist;
            GetAppEntryFullPath = getAppEntryFullPath;
            GetFilexxHash = getFilexxHash;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }
        
        private Hash Execute(App app, AppPath path)
        {
            // The hash provider is reached only after this check reports the file as existing.
            // Otherwise NotExistingAppFile goes to DelegateExecute, where it can be routed to
            // onNotExistingAppFile.
            if (!DoesAppFileExist(app, path))
            {
                throw new NotExistingAppFile(app, path);
            }

            Path fullPath = GetAppEntryFullPath(app, path);
            // The seed is a constant, so equal file contents give equal hashes across calls.
            // Hashes made with any other seed cannot be compared with these.
            var seed = new xxHashSeed(42);

            // Errors the provider reports through the callback are thrown as UnpredictedException
            // instead of yielding a hash.
            return GetFilexxHash(fullPath, seed, null, e => throw new UnpredictedException(e));
        }

        [NotNull]
        private Hash DelegateExecute([NotNull] App app, AppPath path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess>? onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingAppFile>? onNotExistingAppFile)
        {
            Arg.IsNotNull(app, nameof(app));
            // Both checks come before the try, so their failures are not logged or wrapped in
            // FunctionFatalError.
            Arg.IsValid(path, nameof(path));
            
            try
            {
                Hash result = Execute(app, path);

                return result;
            }
            catch (UnauthorizedAccess ex)
            {
                if (onUnauthorizedAccess == null)
                {
                    // Without a handler the caught exception is rethrown as is. The sibling catch
                    // clauses do not see a throw made from inside a catch.
                    throw;
                }

                object handlerResult = onUnauthorizedAccess(ex);
                // Null from the handler becomes default(Hash); any other result is cast to Hash,
                // so the handler must return a Hash.
                return handlerResult == null ? default(Hash) : (Hash) handlerResult;
            }
            catch (NotExistingAppFile ex)
            {
                if (onNotExistingAppFile == null)
                {
                    throw;
                }

                // Applies the same rule with the NotExistingAppFile handler. At most one of the
                // two handlers runs per call.
                object handlerResult = onNotExistingAppFile(ex);
                return handlerResult == null ? default(Hash) : (Hash) handlerResult;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info and rethrown, so callers still see
                // OperationCanceledException.
                LogInfo($"{nameof(GetAppFilexxHash)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Returned by onUnauthorizedAccess or onNotExistingAppFile.
            {
                // Collaborator failures that are already wrapped are logged and passed on without
                // another wrap.
                LogError($"{nameof(GetAppFilexxHash)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetAppFilexxHash)} finished with fatal error.", ex);
                // Every other exception is logged with its details and wrapped in
                // FunctionFatalError for the caller.
                throw new FunctionFatalError(ex);
            }
        }

        public GetAppFilexxHashDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory whose service is the GetAppFilexxHashDelegate bound to a freshly
        /// built instance.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var sample = new GetAppFilexxHash(
                    context.Resolve<DoesAppFileExistDelegate>(), 
                    context.Resolve<GetAppEntryFullPathDelegate>(),
                    context.Resolve<GetFilexxHashDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return sample.GetDelegate();
            });
        }

        /// <summary>
        /// Each helper builds a LogMessage with its fixed level and sends it through the injected
        /// Log.
        /// </summary>
        private void LogTrace(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
