/*
 * Builds a reduced package description for a package unpacked with the Pack1 method, keeping only
 * the given file entries. Execute runs a fixed chain of injected delegates: it filters the
 * per-file unpack info, turns it into chunk ranges and then byte ranges, trims the sources to
 * those bytes, and rebuilds the Pack1 file info and chunk hashes. The pieces are combined into a
 * new AppRemotePackageInfo. DelegateExecute validates arguments and routes failures through
 * logging. RegisterInContainer exposes the result to Autofac as a
 * GetFilteredNewAppRemotePack1InfoDelegate.
 */
using System;
using System.Linq;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemotePack1Info
    {
        public GetFilteredAppRemotePack1FilesUnpackInfoDelegate GetFilteredAppRemotePack1FilesUnpackInfo { get; }
        public GetFilteredNewAppRemotePackageSourcesInfoDelegate GetFilteredNewAppRemotePackageSourcesInfo { get; }
        public GetFilteredAppRemotePackageChunksRangesDelegate GetFilteredAppRemotePackageChunksRanges { get; }
        public GetFilteredAppRemotePackageBytesRangesDelegate GetFilteredAppRemotePackageBytesRanges { get; }
        public GetFilteredNewAppRemotePack1FilesUnpackInfoDelegate GetFilteredNewAppRemotePack1FilesUnpackInfo { get; }
        public GetFilteredNewAppRemotePackageChunksInfoDelegate GetFilteredNewAppRemotePackageChunksInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is asserted non-null before being stored, so Execute can call the
        /// delegates without further checks.
        /// </summary>
        public GetFilteredNewAppRemotePack1Info(GetFilteredAppRemotePack1FilesUnpackInfoDelegate getFilteredAppRemotePack1FilesUnpackInfo, GetFilteredNewAppRemotePackageSourcesInfoDelegate getFilteredNewAppRemotePackageSourcesInfo, GetFilteredAppRemotePackageChunksRangesDelegate getFilteredAppRemotePackageChunksRanges, GetFilteredAppRemotePackageBytesRangesDelegate getFilteredAppRemotePackageBytesRanges, GetFilteredNewAppRemotePack1FilesUnpackInfoDelegate getFilteredNewAppRemotePack1FilesUnpackInfo, GetFilteredNewAppRemotePackageChunksInfoDelegate getFilteredNewAppRemotePackageChunksInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredAppRemotePack1FilesUnpackInfo);
            Assert.IsNotNull(getFilteredNewAppRemotePackageSourcesInfo);
            Assert.IsNotNull(getFilteredAppRemotePackageChunksRanges);
            Assert.IsNotNull(getFilteredAppRemotePackageBytesRanges);
            Assert.IsNotNull(getFilteredNewAppRemotePack1FilesUnpackInfo);
            Assert.IsNotNull(getFilteredNewAppRemotePackageChunksInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredAppRemotePack1FilesUnpackInfo = getFilteredAppRemotePack1FilesUnpackInfo;
            GetFilteredNewAppRemotePackageSourcesInfo = getFilteredNewAppRemotePackageSourcesInfo;
            GetFilteredAppRemotePackageChunksRanges = getFilteredAppRemotePackageChunksRanges;
            GetFilteredAppRemotePackageBytesRanges = getFilteredAppRemotePackageBytesRanges;
            GetFilteredNewAppRemotePack1FilesUnpackInfo = getFilteredNewAppRemotePack1FilesUnpackInfo;
            GetFilteredNewAppRemotePackageChunksInfo = getFilteredNewAppRemotePackageChunksInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppRemotePackageInfo Execute(AppRemotePack1UnpackInfo unpackInfo,
            ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            AppRemotePackageChunksInfo? chunksInfo, BytesCount size,
            ImmutableArray<AppRemotePackageFileInfo> newFilesInfo)
        {
            // Without chunk data, a chunk size of one byte is passed, so the same range steps
            // below still run and each "chunk" is a single byte.
            var chunkSize = chunksInfo.HasValue ? chunksInfo.Value.Size : new BytesCount(1);

            // The original Pack1 per-file unpack info is matched against the requested new files;
            // every later step works only from this filtered result.
            var filteredNewFilesUnpackInfo =
                GetFilteredAppRemotePack1FilesUnpackInfo(unpackInfo.FilesInfo, newFilesInfo, chunkSize);

            // The chunk ranges are derived from the filtered file unpack info alone. They feed
            // three later steps (byte ranges, new file unpack info and new chunk hashes), so this
            // call has to come first.
            var filteredChunksRanges =
                GetFilteredAppRemotePackageChunksRanges(filteredNewFilesUnpackInfo);

            // Chunk ranges are converted to byte ranges with the same chunkSize used above; the
            // sources are cut along these ranges in the next step.
            var filteredPartsRanges =
                GetFilteredAppRemotePackageBytesRanges(filteredChunksRanges, chunkSize);

            var filteredNewSourcesInfo =
                GetFilteredNewAppRemotePackageSourcesInfo(sourcesInfo, filteredPartsRanges);

            // The file unpack info is rebuilt against the filtered chunk ranges, since file
            // positions change once unused chunks are dropped from the package.
            var filteredNewPack1FilesUnpackInfo = GetFilteredNewAppRemotePack1FilesUnpackInfo(
                filteredNewFilesUnpackInfo,
                filteredChunksRanges,
                chunkSize);

            // Only the file list changes; encryption, compression method and password are copied
            // from the original unpack info.
            var filteredPack1UnpackInfo = new AppRemotePack1UnpackInfo(
                filteredNewPack1FilesUnpackInfo,
                unpackInfo.Encryption, unpackInfo.CompressionMethod, unpackInfo.Password);

            // The original nullable chunks info is passed through, so a package without chunk data
            // still gets null here and nothing is filtered.
            var filteredNewChunksInfo = GetFilteredNewAppRemotePackageChunksInfo(filteredChunksRanges,
                chunksInfo);

            // The new size is the sum of the part sizes of the first filtered source only; for
            // example, parts of 100 and 250 bytes give 350. If the filtered sources are empty,
            // First throws, and DelegateExecute wraps that in FunctionFatalError.
            var filteredPackageSize = new BytesCount(filteredNewSourcesInfo.First().PartsInfo.Sum(x => (long)x.Size));

            // newFilesInfo is stored unchanged as the file list of the result; only the unpack,
            // source and chunk data are rebuilt.
            return new AppRemotePackageInfo(newFilesInfo, filteredPack1UnpackInfo, filteredNewSourcesInfo,
                filteredNewChunksInfo, filteredPackageSize);
        }

        /// <summary>
        /// The catch clauses run from most to least specific. Cancellation is logged as info and
        /// rethrown as is. A FunctionFatalError from an inner delegate is rethrown without being
        /// wrapped again. Any other exception is logged with its details and wrapped once in
        /// FunctionFatalError.
        /// </summary>
        private AppRemotePackageInfo DelegateExecute(AppRemotePack1UnpackInfo unpackInfo,
            ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            AppRemotePackageChunksInfo? chunksInfo, BytesCount size,
            ImmutableArray<AppRemotePackageFileInfo> newFilesInfo)
        {
            Arg.IsValid(unpackInfo, nameof(unpackInfo));
            Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
            Arg.IsValid(chunksInfo, nameof(chunksInfo));
            Arg.IsValid(size, nameof(size));
            Arg.IsValid(newFilesInfo, nameof(newFilesInfo));

            try
            {
                return Execute(unpackInfo, sourcesInfo, chunksInfo, size, newFilesInfo);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilteredNewAppRemotePack1Info has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFilteredNewAppRemotePack1Info failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetFilteredNewAppRemotePack1Info finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance, which therefore stays alive as long as
        /// the delegate is held.
        /// </summary>
        public GetFilteredNewAppRemotePack1InfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The factory resolves all nine dependencies and registers only the delegate. With no
        /// lifetime set, Autofac's default creates a new instance on each resolve.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetFilteredNewAppRemotePack1InfoDelegate>(context =>
                {
                    var dependency =
                        new GetFilteredNewAppRemotePack1Info(
                            context.Resolve<GetFilteredAppRemotePack1FilesUnpackInfoDelegate>(),
                            context.Resolve<GetFilteredNewAppRemotePackageSourcesInfoDelegate>(),
                            context.Resolve<GetFilteredAppRemotePackageChunksRangesDelegate>(),
                            context.Resolve<GetFilteredAppRemotePackageBytesRangesDelegate>(),
                            context.Resolve<GetFilteredNewAppRemotePack1FilesUnpackInfoDelegate>(),
                            context.Resolve<GetFilteredNewAppRemotePackageChunksInfoDelegate>(),
                            context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(),
                            context.Resolve<EndLogRegionDelegate>());

                    return dependency.GetDelegate();
                }
            );
        }

        #region Log

        /// <summary>
        /// Each log helper wraps the message and optional exception in a LogMessage of its level
        /// and passes it to the injected Log delegate.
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

        #endregion
    }
}
