/*
 * Assembles a package description from pieces prepared elsewhere. The file list, unpack
 * information, sources, optional chunk information and total size go straight to the
 * AppRemotePackageInfo constructor. No filtering or computation happens here, so the result
 * reflects its inputs exactly. As with its siblings, it is exposed only as a delegate through
 * GetDelegate and RegisterInContainer, with argument checks and the shared logging and
 * FunctionFatalError handling around the work.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.Utilities;
using TalteNo.Network.Models;
using Assert = TalteNo.Core.CSharp.Assert;
using TalteNo.Core.IO;

// ReSharper disable once CheckNamespace
namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemoteZipInfo
    {
        [NotNull] public LogDelegate Log { get; }
        [NotNull] public BeginLogRegionDelegate BeginLogRegion { get; }
        [NotNull] public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Takes only the logging delegates, because the work calls no other function delegate.
        /// </summary>
        public GetFilteredNewAppRemoteZipInfo([NotNull] LogDelegate log,
            [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        [NotNull]
        private AppRemotePackageInfo Execute(
            [NotNull] AppRemoteZipUnpackInfo unpackInfo,
            [NotNull] ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            AppRemotePackageChunksInfo? chunksInfo,
            BytesCount size,
            [NotNull] ImmutableArray<AppRemotePackageFileInfo> newFilesInfo)
        {
            // The constructor's argument order differs from this method's parameter order: new
            // files come first, then unpack info, sources, chunks and size. A change to either
            // signature must keep these arguments matched.
            return new AppRemotePackageInfo(newFilesInfo, unpackInfo, sourcesInfo, chunksInfo, size);
        }

        [NotNull]
        private AppRemotePackageInfo DelegateExecute(
            [NotNull] AppRemoteZipUnpackInfo unpackInfo,
            [NotNull] ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            AppRemotePackageChunksInfo? chunksInfo,
            BytesCount size,
            [NotNull] ImmutableArray<AppRemotePackageFileInfo> newFilesInfo)
        {
            Arg.IsValid(unpackInfo, nameof(unpackInfo));
            Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
            // All five inputs, including the nullable chunksInfo, are checked before the try, so a
            // failing check is neither logged nor wrapped.
            Arg.IsValid(chunksInfo, nameof(chunksInfo));
            Arg.IsValid(size, nameof(size));
            Arg.IsValid(newFilesInfo, nameof(newFilesInfo));

            try
            {
                return Execute(unpackInfo, sourcesInfo, chunksInfo, size, newFilesInfo);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilteredNewAppRemoteZipInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFilteredNewAppRemoteZipInfo failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("GetFilteredNewAppRemoteZipInfo finished with fatal error.", e);
                // Any exception from the constructor is logged with its details and wrapped in
                // FunctionFatalError.
                throw new FunctionFatalError(e);
            }
        }

        [NotNull]
        public GetFilteredNewAppRemoteZipInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer([NotNull] ContainerBuilder builder)
        {
            // The factory needs only the three logging delegates from the container.
            builder.Register<GetFilteredNewAppRemoteZipInfoDelegate>(context =>
            {
                var instance = new GetFilteredNewAppRemoteZipInfo(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>());

                return instance.GetDelegate();
            });
        }

        #region Log

        private void LogTrace(string message, Exception exception = null)
        {
            // Each level helper wraps the message and optional exception in a LogMessage of that
            // level for the injected Log delegate.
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
