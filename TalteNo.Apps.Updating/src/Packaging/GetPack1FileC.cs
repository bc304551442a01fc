/*
 * Opens one Pack1 file stored inside a larger package stream. GetPack1FileSourceStream first cuts
 * out the region given by unpackInfo.Offset and unpackInfo.Size. GetPack1FileB then unpacks that
 * region, and the region stream is attached to the resulting package file. DelegateExecute lets
 * the caller turn three expected errors into a return value: an out-of-range region, an invalid
 * auth key and an expired auth key. Without a handler, each of these propagates unwrapped.
 * Cancellation and other failures are logged and follow the same fatal-error wrapping as
 * GetPack1FileB.
 */
using System;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using System.Threading;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPack1FileC
    {
        /// <summary>
        /// Nests the ownership chain: the file from GetPack1FileB already owns its decoding stream,
        /// and the region stream is attached to it as well, so disposing the returned file releases
        /// both.
        /// </summary>
        private IPackageFileDisposable Execute(AppRemotePackageFileInfo info, IPackageStream packageStream, AppRemotePack1FileUnpackInfo unpackInfo, AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password, CancellationToken cancellationToken)
        {
            IPack1FileSourceStreamDisposable pack1FileSourceStream =
                GetPack1FileSourceStream(packageStream, unpackInfo.Offset, unpackInfo.Size, cancellationToken, null, null, null);
            Assert.IsNotNullFromDelegate(pack1FileSourceStream);
            try
            {
                IPackageFileDisposable packageFile = GetPack1FileB(info, pack1FileSourceStream, encryption,
                    compressionMethod, password);
                Assert.IsNotNullFromDelegate(packageFile);

                packageFile.AttachDisposable(pack1FileSourceStream);
                return packageFile;
            }
            catch (Exception)
            {
                // On any failure in GetPack1FileB the region stream is not yet owned by a file, so
                // it is disposed here before the exception is rethrown.
                pack1FileSourceStream.Dispose();
                throw;
            }
        }

        public GetPack1FileSourceStreamDelegate GetPack1FileSourceStream { get; }
        public GetPack1FileBDelegate GetPack1FileB { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetPack1FileC(
            GetPack1FileSourceStreamDelegate getPack1FileSourceStream,
            GetPack1FileBDelegate getPack1FileB,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getPack1FileSourceStream);
            Assert.IsNotNull(getPack1FileB);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetPack1FileSourceStream = getPack1FileSourceStream;
            GetPack1FileB = getPack1FileB;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Only validated arguments reach Execute; compressionMethod and cancellationToken are
        /// passed through without checks. Argument failures are raised before the try and so are
        /// never wrapped.
        /// </summary>
        private IPackageFileDisposable DelegateExecute(AppRemotePackageFileInfo info, IPackageStream packageStream, AppRemotePack1FileUnpackInfo unpackInfo, AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<PackageFileSourceStreamOutOfRange> onPackageFileSourceStreamOutOfRange, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsValid(info, "info");
            Arg.IsNotNull(packageStream, "packageStream");
            Arg.IsValid(unpackInfo, "unpackInfo");
            Arg.IsValid(encryption, "encryption");
            Arg.IsValid(password, "password");

            try
            {
                return Execute(info, packageStream, unpackInfo, encryption, compressionMethod, password, cancellationToken);
            }
            catch (PackageFileSourceStreamOutOfRange exception)
            {
                // With no handler, the plain throw leaves this catch without reaching the later
                // clauses. The exception reaches the caller as PackageFileSourceStreamOutOfRange,
                // not as FunctionFatalError.
                if (onPackageFileSourceStreamOutOfRange == null)
                {
                    throw;
                }

                // The handler's return value becomes the method's result, so it must be an
                // IPackageFileDisposable or null; the caller then owns whatever the handler
                // returned.
                return (IPackageFileDisposable)onPackageFileSourceStreamOutOfRange(exception);
            }
            catch (InvalidAppAuthKey exception)
            {
                // Handled like the out-of-range case: without a handler the auth-key error is
                // rethrown unwrapped, and with one the handler's cast result is returned.
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                return (IPackageFileDisposable)onInvalidAppAuthKey(exception);
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                return (IPackageFileDisposable)onExpiredAppAuthKey(exception);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown as is, so callers can still
                // tell it apart from failures.
                LogInfo("GetPack1FileC has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPack1FileC failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                // Anything not matched above is logged with its details and wrapped, for example
                // an argument failure raised by GetPack1FileB's own checks.
                LogError("GetPack1FileC finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public GetPack1FileCDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the bound delegate; the GetPack1FileBDelegate it depends on is resolved
            // from the container as well.
            builder.Register(context => new GetPack1FileC(context.Resolve<GetPack1FileSourceStreamDelegate>(), context.Resolve<GetPack1FileBDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
