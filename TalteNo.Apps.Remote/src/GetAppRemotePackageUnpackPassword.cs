/*
 * Derives an unpack password for a remote application package. It appends the version id's string
 * form to the remote's secret, encodes that text as UTF-8 and returns the bytes as Base64. The
 * constructor stores the logging delegates. GetDelegate hands out DelegateExecute, which checks
 * the arguments, calls Execute and logs failures. RegisterInContainer registers only the resulting
 * delegate, so consumers resolve GetAppRemotePackageUnpackPasswordDelegate and never see the
 * class.
 */
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System;
using System.Text;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    ///     Gets application remote package unpacking password.
    ///     <para></para>
    /// </summary>
    public class GetAppRemotePackageUnpackPassword
    {
        /// <summary>
        ///     Gets application remote package unpacking password.
        ///     <para></para>
        ///     <exception cref="FunctionFatalError">when fatal error occured while executing.</exception>
        /// </summary>
        /// <returns>Application remote package unpack password.</returns>
        private Text Execute(AppRemote appRemote, AppVersionId versionId)
        {
            // The two parts are joined with no separator between them. The password therefore
            // depends only on the combined text.
            string text = (string) appRemote.Secret + versionId.ToString();
            byte[] bytes = Encoding.UTF8.GetBytes(text);

            // As an example, if the joined text were "ab1", its UTF-8 bytes 0x61 0x62 0x31 give
            // the Base64 text "YWIx". The output length is always a multiple of four, with padding
            // added where needed.
            return new Text(Convert.ToBase64String(bytes));
        }

        /// <summary>
        /// The logging sink that every LogX helper below writes to.
        /// </summary>
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        ///     Initializes new instance of <see cref="GetAppRemotePackageUnpackPassword"/>.
        /// </summary>
        public GetAppRemotePackageUnpackPassword(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // All three delegates must be supplied, because the class has no fallback logger.
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        ///     Wraps <see cref="Execute"/>.
        /// </summary>
        private Text DelegateExecute(AppRemote appRemote, AppVersionId versionId)
        {
            // These checks run before the try block, so a failing argument check reaches the
            // caller as is and is not wrapped in FunctionFatalError.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                return Execute(appRemote, versionId);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level rather than Error, and the same exception
                // is rethrown.
                LogInfo("GetAppRemotePackageUnpackPassword has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested call is rethrown as is, so it is not wrapped
                // a second time.
                LogError("GetAppRemotePackageUnpackPassword failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details, then wrapped in
                // FunctionFatalError. Callers then only need to handle cancellation and
                // FunctionFatalError.
                LogError("GetAppRemotePackageUnpackPassword finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        ///     Gets delegate for <see cref="GetAppRemotePackageUnpackPassword"/> function.
        /// </summary>
        public GetAppRemotePackageUnpackPasswordDelegate GetDelegate()
        {
            // The method group conversion binds the delegate to this instance, which keeps the
            // instance and its logging delegates alive as long as the delegate lives.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The factory resolves the logging delegates and builds a fresh instance each time it
            // runs. It registers the delegate that GetDelegate returns.
            builder.Register(context =>
                     new GetAppRemotePackageUnpackPassword(
                         context.Resolve<LogDelegate>(),
                         context.Resolve<BeginLogRegionDelegate>(),
                         context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each LogX helper wraps the message and optional exception in a LogMessage with a fixed
        /// level, then passes it to Log.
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
