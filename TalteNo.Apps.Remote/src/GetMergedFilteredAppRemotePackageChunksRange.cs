/*
 * Collapses a list of chunk-index ranges, sorted by start, into a list where no range starts at or
 * before the end of the range before it. Each overlapping pair is folded into the later slot, and
 * the loop steps back so the merged range is then compared with its next neighbour. Ranges that
 * only touch, such as [0,5] and [6,9], stay separate. DelegateExecute adds argument checks and the
 * shared logging and FunctionFatalError handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.Utilities;
using TalteNo.Network.Models;
using Assert = TalteNo.Core.CSharp.Assert;

// ReSharper disable once CheckNamespace
namespace TalteNo.Apps.Remote
{
    public class GetMergedFilteredAppRemotePackageChunksRange
    {
        [NotNull] public LogDelegate Log { get; }
        [NotNull] public BeginLogRegionDelegate BeginLogRegion { get; }
        [NotNull] public EndLogRegionDelegate EndLogRegion { get; }

        public GetMergedFilteredAppRemotePackageChunksRange([NotNull] LogDelegate log,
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
        private ImmutableArray<FilteredAppRemotePackageChunksRange> Execute([NotNull] ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges)
        {
            // Works on a mutable list copy, leaving the input array as it is.
            List<FilteredAppRemotePackageChunksRange> mergedChunksRanges = filteredChunksRanges.ToList();

            // Count is re-read on each pass because merges shrink the list. With zero or one range
            // the bound is -1 or 0, and the loop does nothing.
            for (int i = 0; i < mergedChunksRanges.Count - 1; i++)
            {
                var mergedChunksRange = mergedChunksRanges[i];
                var nextChunksRange = mergedChunksRanges[i + 1];

                // The input must be sorted by StartChunkIndex. Merging keeps the earlier start, so
                // a merged range never breaks this order for the next comparison.
                Assert.IsTrue(mergedChunksRange.StartChunkIndex <= nextChunksRange.StartChunkIndex, "isReallyNextChunksRange");

                // A next range starting exactly at the current end, as [0,5] and [5,8], also
                // counts as overlapping and is merged.
                if (nextChunksRange.StartChunkIndex <= mergedChunksRange.EndChunkIndex)
                {
                    // The larger end is kept because the next range may lie wholly inside the
                    // current one, as [3,4] inside [0,5].
                    long endChunkIndex = Math.Max(mergedChunksRange.EndChunkIndex, nextChunksRange.EndChunkIndex);
                    mergedChunksRanges[i + 1] = new FilteredAppRemotePackageChunksRange(mergedChunksRange.StartChunkIndex,
                        endChunkIndex);
                    // Example: [0,5],[3,4],[4,10],[12,15] first becomes [0,5], then [0,10], which
                    // is not merged with [12,15], giving [0,10],[12,15]. Removing slot i and
                    // decrementing makes the next pass revisit index i, which now holds the merged
                    // range; at i = 0 it drops to -1 and returns to 0.
                    mergedChunksRanges.RemoveAt(i);
                    i--;
                }
            }

            return mergedChunksRanges.AsImmutable();
        }

        [NotNull]
        private ImmutableArray<FilteredAppRemotePackageChunksRange> DelegateExecute([NotNull] ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges)
        {
            Arg.IsValid(filteredChunksRanges, nameof(filteredChunksRanges));

            try
            {
                return Execute(filteredChunksRanges);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetMergedFilteredAppRemotePackageChunksRange has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetMergedFilteredAppRemotePackageChunksRange failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("GetMergedFilteredAppRemotePackageChunksRange finished with fatal error.", e);
                // Any other exception from Execute is logged with its details and wrapped in
                // FunctionFatalError.
                throw new FunctionFatalError(e);
            }
        }

        [NotNull]
        public GetMergedFilteredAppRemotePackageChunksRangeDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer([NotNull] ContainerBuilder builder)
        {
            // Registers only the delegate type; each resolution builds a new instance from the
            // three logging delegates.
            builder.Register<GetMergedFilteredAppRemotePackageChunksRangeDelegate>(context =>
            {
                var instance = new GetMergedFilteredAppRemotePackageChunksRange(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>());

                return instance.GetDelegate();
            });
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
