/*
 * Shrinks a package's chunk hash list to the chunks covered by a set of filtered ranges. Execute
 * returns null when there is no chunk info. Otherwise it walks each range from start to end
 * inclusive and appends the matching hashes in the order the ranges are given. It keeps the
 * original chunk size. DelegateExecute adds argument checks and error wrapping, and
 * RegisterInContainer exposes the delegate to Autofac.
 */
using System;
using System.Collections.Generic;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemotePackageChunksInfo
    {
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemotePackageChunksInfo(LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppRemotePackageChunksInfo? Execute(ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges, AppRemotePackageChunksInfo? info)
        {
            // A package without chunk data stays without it; the ranges are ignored in that case.
            if (!info.HasValue)
            {
                return null;
            }

            // The new list is indexed from zero in collection order, so hashes are renumbered. For
            // example, ranges 2..3 and 7..7 yield the old hashes 2, 3 and 7 at new indices 0, 1
            // and 2.
            var hashes = new List<Hash>();
            
            foreach (FilteredAppRemotePackageChunksRange chunksRange in filteredChunksRanges)
            {
                // Both ends are inclusive, so range 3..5 adds three hashes. The ranges are neither
                // sorted nor merged, so overlapping ranges add the same hash more than once.
                for (var chunkIndex = chunksRange.StartChunkIndex; chunkIndex <= chunksRange.EndChunkIndex; chunkIndex++)
                {
                    // The chunk index is cast to int to address the hash array.
                    hashes.Add(info.Value.Hashes[(int) chunkIndex]);
                }
            }

            var filteredHashes = hashes.AsImmutable();
            
            // The chunk size is kept from the original, so each remaining hash still describes a
            // chunk of the same length.
            return new AppRemotePackageChunksInfo(info.Value.Size, filteredHashes);
        }

        /// <summary>
        /// This has the same error handling as the other wrappers: cancellation and
        /// FunctionFatalError are rethrown as is, and any other exception is logged and wrapped in
        /// FunctionFatalError.
        /// </summary>
        private AppRemotePackageChunksInfo? DelegateExecute(
            ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges, AppRemotePackageChunksInfo? info)
        {
            Arg.IsValid(filteredChunksRanges, nameof(filteredChunksRanges));
            Arg.IsValid(info, nameof(info));

            try
            {
                return Execute(filteredChunksRanges, info);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilteredNewAppRemotePackageChunksInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFilteredNewAppRemotePackageChunksInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetFilteredNewAppRemotePackageChunksInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetFilteredNewAppRemotePackageChunksInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Only the logging delegates are needed to build the instance. The container hands out the
        /// bound DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetFilteredNewAppRemotePackageChunksInfoDelegate>(context =>
                {
                    var dependency = new GetFilteredNewAppRemotePackageChunksInfo(context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>());
		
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
