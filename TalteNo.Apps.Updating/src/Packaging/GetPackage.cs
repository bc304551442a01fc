/*
 * Opens an update package for reading: it fetches the raw package stream, then hands it to the Zip
 * or Pack1 unpacker that the package's unpack info selects. It is registered in the container as a
 * delegate, and DelegateExecute wraps Execute with an argument check, logging and
 * FunctionFatalError wrapping. The raw stream is attached to the returned package, so releasing
 * the package can release it too.
 */
using System;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Apps.Remote;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPackage
    {
        /// <summary>
        /// Zip info is checked first, so if both Zip and Pack1 info are set, Zip is used. If
        /// neither is set, packageFileStream stays null and the assert below fails.
        /// </summary>
        private IPackageDisposable Execute(AppRemotePackageInfo info)
        {
            // The stream is built from the source and chunk info with the declared total size, and
            // that same size is passed on to the unpacker.
            var packageStream = GetPackageStream(info.SourcesInfo, info.ChunksInfo, info.Size);

            Assert.IsNotNullFromDelegate(packageStream);

            IPackageDisposable packageFileStream = null;

            if (info.UnpackInfo.ZipInfo != null)
            {
                AppRemoteZipUnpackInfo zipInfo = info.UnpackInfo.ZipInfo.Value;

                packageFileStream = GetZip(info.FilesInfo, zipInfo, packageStream, info.Size);
            }
            else if (info.UnpackInfo.Pack1Info != null)
            {
                AppRemotePack1UnpackInfo pack1Info = info.UnpackInfo.Pack1Info.Value;

                packageFileStream = GetPack1(info.FilesInfo, pack1Info, packageStream, info.Size);
            }

            Assert.IsNotNull(packageFileStream);

            // Attached only after unpacking succeeded. The unpacker reads from this stream, so it
            // must stay open for as long as the package is used.
            packageFileStream.AttachDisposable(packageStream);

            return packageFileStream;
        }

        public GetZipDelegate GetZip { get; }

        public GetPack1Delegate GetPack1 { get; }

        public GetPackageStreamDelegate GetPackageStream { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetPackage(GetZipDelegate getZip, GetPack1Delegate getPack1,
            GetPackageStreamDelegate getPackageStream,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getZip);
            Assert.IsNotNull(getPack1);
            Assert.IsNotNull(getPackageStream);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetZip = getZip;
            GetPack1 = getPack1;
            GetPackageStream = getPackageStream;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private IPackageDisposable DelegateExecute(AppRemotePackageInfo info)
        {
            // Runs before the try, so an invalid argument escapes without being logged or wrapped.
            Arg.IsValid(info, nameof(info));

            try
            {
                // Cancellations and already-wrapped errors are rethrown after logging; anything
                // else is logged and wrapped in FunctionFatalError.
                return Execute(info);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPackage has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPackage failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPackage finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetPackageDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution builds a new GetPackage from the registered unpacker, stream and log
            // delegates, and exposes only its delegate.
            builder.Register(context =>
                new GetPackage(context.Resolve<GetZipDelegate>(), context.Resolve<GetPack1Delegate>(),
                    context.Resolve<GetPackageStreamDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each of these helpers wraps the message and optional exception in a LogMessage of one
        /// fixed severity.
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
