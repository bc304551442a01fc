/*
 * Maps a chunk index of a full package to its position in a compacted sequence that holds only the
 * chunks of the filtered ranges. The ranges are walked in the order given, each inclusive at both
 * ends. The new index is the total size of all earlier ranges plus the offset inside the first
 * range that contains the chunk. A chunk outside every range gives null.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using TalteNo.Core.CSharp;

    public class GetFilteredAppRemoteChunkNewIndex
    {
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredAppRemoteChunkNewIndex(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Example: with ranges [10..14] and [20..22], chunk 21 misses the first range, which adds
        /// 5 to chunkNewIndex. It then falls in the second range at offset 1, so the result is 5 +
        /// 1 = 6. Chunk 17 matches neither range and yields null.
        /// </summary>
        private long? Execute(long chunkIndex, ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges)
        {
            long chunkNewIndex = 0;
            foreach (var filteredChunksRange in filteredChunksRanges)
            {
                // The first containing range wins. The result therefore relies on the ranges being
                // given in compacted order, and with overlapping ranges it depends on that order.
                if (filteredChunksRange.StartChunkIndex <= chunkIndex &&
                    filteredChunksRange.EndChunkIndex >= chunkIndex)
                {
                    long offset = chunkIndex - filteredChunksRange.StartChunkIndex;
                    return chunkNewIndex + offset;
                }

                // Adding 1 counts both inclusive ends, so [10..14] holds 5 chunks.
                var chunksCount = filteredChunksRange.EndChunkIndex - filteredChunksRange.StartChunkIndex + 1;

                chunkNewIndex += chunksCount;
            }

            // Reached when the list is empty or no range contains the index.
            return null;
        }

        private long? DelegateExecute(long chunkIndex, ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges)
        {
            // Only the range list is validated. chunkIndex is not checked, so for example a
            // negative index simply finds no range unless one starts below zero.
            Arg.IsValid(filteredChunksRanges, nameof(filteredChunksRanges));

            try
            {
                return Execute(chunkIndex, filteredChunksRanges);
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(GetFilteredAppRemoteChunkNewIndex)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(GetFilteredAppRemoteChunkNewIndex)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetFilteredAppRemoteChunkNewIndex)} finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        public GetFilteredAppRemoteChunkNewIndexDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution builds a new instance; it depends only on the logging delegates.
            builder.Register<GetFilteredAppRemoteChunkNewIndexDelegate>(context =>
                new GetFilteredAppRemoteChunkNewIndex(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        #region Logger

        /// <summary>
        /// Each helper wraps the message in a LogMessage of one fixed level and forwards it to Log.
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
