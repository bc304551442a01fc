/*
 * Recomputes one file's unpack position from a new chunk index. The injected
 * GetFilteredAppRemoteChunkNewIndex delegate maps the file's start chunk to a new index using the
 * filtered chunk ranges. The byte offset is then rebuilt from that index, the chunk size and the
 * file's offset inside its start chunk. DelegateExecute validates the input, runs Execute and
 * applies the same logging and FunctionFatalError wrapping as the other functions in this
 * namespace.
 */
using TalteNo.Core.CSharp;
using Autofac;
using System;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemotePack1FileUnpackInfo
    {
        /// <summary>
        /// The offset is the new start chunk index times the chunk size, plus the offset within
        /// that chunk. For example, new index 3, chunk size 1024 and start chunk offset 100 give 3
        /// × 1024 + 100 = 3172. Path and Size are copied from the input unchanged; only the offset
        /// is recomputed.
        /// </summary>
        AppRemotePack1FileUnpackInfo Execute(
            FilteredAppRemotePack1FileUnpackInfo filteredFileUnpackInfo,
            ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
            BytesCount chunkSize)
        {
            long? newChunkIndex = GetFilteredAppRemoteChunkNewIndex(filteredFileUnpackInfo.ChunksRange.StartChunkIndex, filteredChunksRanges);
            // The new index is nullable. The product below is a long? read through .Value, which
            // requires this index to be non-null.
            Assert.IsNotNull(newChunkIndex);
            var newChunkOffset = (newChunkIndex * (long)chunkSize).Value + (long)filteredFileUnpackInfo.StartChunkOffset;

            return new AppRemotePack1FileUnpackInfo(filteredFileUnpackInfo.Path, new BytesCount(newChunkOffset), filteredFileUnpackInfo.Size);
        }

        public GetFilteredAppRemoteChunkNewIndexDelegate GetFilteredAppRemoteChunkNewIndex { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemotePack1FileUnpackInfo(
            GetFilteredAppRemoteChunkNewIndexDelegate getFilteredAppRemoteChunkNewIndex,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredAppRemoteChunkNewIndex);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredAppRemoteChunkNewIndex = getFilteredAppRemoteChunkNewIndex;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        AppRemotePack1FileUnpackInfo DelegateExecute(
            FilteredAppRemotePack1FileUnpackInfo filteredFileUnpackInfo,
            ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
            BytesCount chunkSize)
        {
            // These checks run outside the try block, so a rejected argument is not logged or
            // converted to FunctionFatalError.
            Arg.IsValid(filteredFileUnpackInfo, "filteredFileUnpackInfo");
            Arg.IsValid(filteredChunksRanges, "filteredChunksRanges");
            Arg.IsValid(chunkSize, "chunkSize");

            try
            {
                return Execute(filteredFileUnpackInfo, filteredChunksRanges, chunkSize);
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(GetFilteredNewAppRemotePack1FileUnpackInfo)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(GetFilteredNewAppRemotePack1FileUnpackInfo)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(GetFilteredNewAppRemotePack1FileUnpackInfo)} finished with fatal error.", exception);
                // Other exceptions are logged and wrapped here, including those from the chunk
                // index delegate or the offset arithmetic that are not already FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }

        public GetFilteredNewAppRemotePack1FileUnpackInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register((context) =>
                {
                    var function = new GetFilteredNewAppRemotePack1FileUnpackInfo(
                        context.Resolve<GetFilteredAppRemoteChunkNewIndexDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>());

                    // Registered under GetFilteredNewAppRemotePack1FileUnpackInfoDelegate, which
                    // the files-level function in this namespace resolves for its per-file calls.
                    return function.GetDelegate();
                }
            );
        }

        void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
