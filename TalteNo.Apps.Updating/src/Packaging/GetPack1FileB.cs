/*
 * Builds an unpacked package file from a Pack1 source stream in two steps. GetPack1FileStream
 * first wraps the source using the encryption, compression method and password. GetPack1FileA then
 * builds the file from that stream, and the stream is attached to the result. DelegateExecute
 * checks the arguments and sorts failures into cancellation, an already-fatal error from a called
 * function, or a new FunctionFatalError. RegisterInContainer registers the bound delegate from
 * GetDelegate, so callers resolve GetPack1FileBDelegate rather than this class.
 */
using System;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPack1FileB
    {
        /// <summary>
        /// Returns a package file that owns the intermediate stream: AttachDisposable hands
        /// packageFileStream to the result, so the caller only has to dispose the returned file.
        /// </summary>
        private IPackageFileDisposable Execute(AppRemotePackageFileInfo info, IPack1FileSourceStream sourceStream, AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password)
        {
            IPackageFileStreamDisposable packageFileStream = GetPack1FileStream(sourceStream, encryption, compressionMethod, password);
            // Both called delegates must return an object; a null result fails this assertion
            // rather than flowing on to the caller.
            Assert.IsNotNullFromDelegate(packageFileStream);
            try
            {
                IPackageFileDisposable packageFile = GetPack1FileA(info, packageFileStream);
                Assert.IsNotNullFromDelegate(packageFile);

                packageFile.AttachDisposable(packageFileStream);
                return packageFile;
            }
            catch (Exception)
            {
                // If building the file fails, nothing else holds the stream yet, so it is disposed
                // here and the original exception is rethrown unchanged.
                packageFileStream.Dispose();
                throw;
            }
        }

        public GetPack1FileStreamDelegate GetPack1FileStream { get; }
        public GetPack1FileADelegate GetPack1FileA { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetPack1FileB(
            GetPack1FileStreamDelegate getPack1FileStream,
            GetPack1FileADelegate getPack1FileA,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getPack1FileStream);
            Assert.IsNotNull(getPack1FileA);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetPack1FileStream = getPack1FileStream;
            GetPack1FileA = getPack1FileA;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Runs the argument checks before the try, so their exceptions reach the caller as they
        /// are and are never wrapped in FunctionFatalError.
        /// </summary>
        private IPackageFileDisposable DelegateExecute(AppRemotePackageFileInfo info, IPack1FileSourceStream sourceStream, AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password)
        {
            Arg.IsValid(info, "info");
            Arg.IsNotNull(sourceStream, "sourceStream");
            Arg.IsValid(encryption, "encryption");
            Arg.IsValid(password, "password");

            try
            {
                return Execute(info, sourceStream, encryption, compressionMethod, password);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPack1FileB has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPack1FileB failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPack1FileB finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public GetPack1FileBDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The dependencies are resolved from the container when the delegate itself is
            // resolved, and they are bound into the new instance behind it.
            builder.Register(context => new GetPack1FileB(context.Resolve<GetPack1FileStreamDelegate>(), context.Resolve<GetPack1FileADelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
