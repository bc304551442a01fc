/*
 * Chooses how to filter a package description by its unpack method and passes the work to the
 * matching format-specific delegate. The Zip info is checked first and the Pack1 info second. If
 * neither is present, an UnpredictedCondition is thrown, which DelegateExecute logs and wraps in
 * FunctionFatalError. The sources, chunk info, size and new file list are passed through
 * unchanged; only the unpack info decides the path.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemotePackageInfoA
    {
        public GetFilteredNewAppRemotePack1InfoDelegate GetFilteredNewAppRemotePack1Info { get; }
        public GetFilteredNewAppRemoteZipInfoDelegate GetFilteredNewAppRemoteZipInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Both format delegates and the logging delegates are asserted non-null, so the dispatch
        /// in Execute never meets a missing handler.
        /// </summary>
        public GetFilteredNewAppRemotePackageInfoA(GetFilteredNewAppRemotePack1InfoDelegate getFilteredNewAppRemotePack1Info, GetFilteredNewAppRemoteZipInfoDelegate getFilteredNewAppRemoteZipInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredNewAppRemotePack1Info);
            Assert.IsNotNull(getFilteredNewAppRemoteZipInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredNewAppRemotePack1Info = getFilteredNewAppRemotePack1Info;
            GetFilteredNewAppRemoteZipInfo = getFilteredNewAppRemoteZipInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppRemotePackageInfo Execute(AppRemotePackageInfo info,
            ImmutableArray<AppRemotePackageFileInfo> newFilesInfo)
        {
            // Because Zip is tested first, a package whose unpack info holds both Zip and Pack1
            // data is handled as Zip.
            if (info.UnpackInfo.ZipInfo.HasValue)
            {
                return GetFilteredNewAppRemoteZipInfo(info.UnpackInfo.ZipInfo.Value, info.SourcesInfo, info.ChunksInfo, info.Size, newFilesInfo);
            }

            // The Pack1 handler receives the unwrapped Pack1 info and builds its own filtered
            // unpack info from it.
            if (info.UnpackInfo.Pack1Info.HasValue)
            {
                return GetFilteredNewAppRemotePack1Info(info.UnpackInfo.Pack1Info.Value, info.SourcesInfo, info.ChunksInfo, info.Size, newFilesInfo);
            }

            // This line is reached only when the unpack info has neither Zip nor Pack1 data. The
            // exception is not a FunctionFatalError, so the general catch below logs it and wraps
            // it.
            throw new UnpredictedCondition("Unsupported unpack method");
        }

        /// <summary>
        /// Arguments are checked before dispatch. A FunctionFatalError raised inside the Zip or
        /// Pack1 handler is logged briefly and rethrown without another wrap; cancellation is
        /// logged as info and rethrown.
        /// </summary>
        private AppRemotePackageInfo DelegateExecute(AppRemotePackageInfo info,
            ImmutableArray<AppRemotePackageFileInfo> newFilesInfo)
        {
            Arg.IsValid(info, nameof(info));
            Arg.IsValid(newFilesInfo, nameof(newFilesInfo));

            try
            {
                return Execute(info, newFilesInfo);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilteredNewAppRemotePackageInfoA has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFilteredNewAppRemotePackageInfoA failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetFilteredNewAppRemotePackageInfoA finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The delegate keeps this instance, and with it both format handlers, reachable.
        /// </summary>
        public GetFilteredNewAppRemotePackageInfoADelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The registration resolves both format delegates, so the Pack1 and Zip handlers must be
        /// registered in the same container for this resolve to succeed.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetFilteredNewAppRemotePackageInfoADelegate>(context =>
                {
                    var dependency = new GetFilteredNewAppRemotePackageInfoA(
                        context.Resolve<GetFilteredNewAppRemotePack1InfoDelegate>(),
                        context.Resolve<GetFilteredNewAppRemoteZipInfoDelegate>(),
                        context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>());
		
                    return dependency.GetDelegate();
                }
            );
        }

        #region Log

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

        #endregion
    }
}
