/*
 * Returns the start info of a remote application version, which may be null. It gets the version's
 * metadata through the injected GetAppRemoteVersionMetaInfo delegate and reads StartInfo from it.
 * DelegateExecute wraps this call with argument checks, an optional handler for a missing version,
 * and logging and wrapping of other failures. Only the delegate from GetDelegate is registered in
 * the container, and it is built from the resolved metadata and logging delegates.
 */
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System;
using System.Threading;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    ///     Gets information about the remote application version start.
    /// </summary>
    public class GetAppRemoteStartInfo
    {
        /// <summary>
        ///     Gets information about the remote application version start.
        ///     <para></para>
        ///     <exception cref="AppRemoteVersionNotFound">when version has not been found.</exception>
        ///     <exception cref="FunctionFatalError">when fatal error occured while executing.</exception>
        ///     <exception cref="OperationCanceledException">when operation has been cancelled.</exception>
        /// </summary>
        /// <param name="cancellationToken">The cancellation token that will be checked prior to completing the returned task.</param>
        /// <returns>The information about the remote application version start or null if there is no info defined.</returns>
        private AppStartInfo? Execute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken)
        {
            // A null handler is passed so that a missing version comes back as
            // AppRemoteVersionNotFound. DelegateExecute can then apply the caller's own handler.
            // The cancellation token is passed along unchanged.
            AppRemoteVersionMetaInfo metaInfo = GetAppRemoteVersionMetaInfo(appRemote, versionId, cancellationToken, null);

            // A null StartInfo is returned as null. It is not treated as an error.
            return metaInfo.StartInfo;
        }

        /// <summary>
        /// The delegate that supplies version metadata. This class adds no lookup of its own.
        /// </summary>
        public GetAppRemoteVersionMetaInfoDelegate GetAppRemoteVersionMetaInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        ///     Initializes new instance of <see cref="GetAppRemoteStartInfo"/>.
        /// </summary>
        public GetAppRemoteStartInfo(
            GetAppRemoteVersionMetaInfoDelegate getAppRemoteVersionMetaInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Every dependency must be non-null when the instance is built.
            Assert.IsNotNull(getAppRemoteVersionMetaInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionMetaInfo = getAppRemoteVersionMetaInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        ///     Wraps <see cref="Execute"/>.
        /// </summary>
        private AppStartInfo? DelegateExecute(
            AppRemote appRemote,
            AppVersionId versionId,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // These checks run outside the try block, so a failing check is not turned into
            // FunctionFatalError.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                return Execute(appRemote, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound ex)
            {
                // With no handler, the not-found exception is rethrown with its original stack
                // trace.
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                // The handler's return value becomes the result, and a null return gives a null
                // start info. An exception thrown by the handler or by this cast leaves the catch
                // block, so the catch clauses below do not log or wrap it.
                return (AppStartInfo?) onAppRemoteVersionNotFound(ex);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown unchanged.
                LogInfo("GetAppRemoteStartInfo has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from the metadata delegate is passed on without wrapping it
                // again.
                LogError("GetAppRemoteStartInfo failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged together with the exception, then wrapped, so
                // callers see a single fatal error type.
                LogError("GetAppRemoteStartInfo finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        ///     Gets delegate for <see cref="GetAppRemoteStartInfo"/> function.
        /// </summary>
        public GetAppRemoteStartInfoDelegate GetDelegate()
        {
            // The returned delegate keeps this instance and its dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each time the delegate is resolved, the factory builds a new instance from resolved
            // dependencies and registers the delegate that GetDelegate returns.
            builder.Register(context =>
                     new GetAppRemoteStartInfo(
                         context.Resolve<GetAppRemoteVersionMetaInfoDelegate>(),
                         context.Resolve<LogDelegate>(),
                         context.Resolve<BeginLogRegionDelegate>(),
                         context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// The LogX helpers differ only in the LogMessageType they attach before sending the
        /// message to Log.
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
