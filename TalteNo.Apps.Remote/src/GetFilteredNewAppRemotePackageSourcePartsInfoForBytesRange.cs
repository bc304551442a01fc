/*
 * Clips a source's parts to one byte range of the source's combined content. Parts are treated as
 * laid end to end from position 0 in list order. Each part's window is intersected with the
 * requested range through the injected GetJointBytesRange, and each overlap becomes a new part
 * info that points at the same address with an adjusted offset and size. As with the other
 * functions here, callers use the delegate from GetDelegate, and DelegateExecute logs and wraps
 * failures.
 */
using System;
using System.Collections.Generic;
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
    public class GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange
    {
        /// <summary>
        /// Returns the overlap of two ranges, or no value when they do not overlap. Its first
        /// argument is the requested range and its second the current part's window.
        /// </summary>
        public GetJointBytesRangeDelegate GetJointBytesRange { get; }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange([NotNull] GetJointBytesRangeDelegate getJointBytesRange,
            [NotNull] LogDelegate log,
            [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getJointBytesRange);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetJointBytesRange = getJointBytesRange;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        [NotNull]
        private ImmutableArray<AppRemotePackageSourcePartInfo> Execute(
            [NotNull] ImmutableArray<AppRemotePackageSourcePartInfo> partsInfo,
            [NotNull] BytesRange filteredBytesRange)
        {
            List<AppRemotePackageSourcePartInfo> filteredPartsInfo = new List<AppRemotePackageSourcePartInfo>();

            // Tracks the current part's position within the combined content, which is separate
            // from each part's own Offset.
            long startBytesPosition = 0;

            foreach (var partInfo in partsInfo)
            {
                // Ranges are inclusive at both ends, hence the -1: a part of size 100 starting at
                // 0 covers 0 through 99.
                var part = new BytesRange(startBytesPosition, startBytesPosition + partInfo.Size - 1);

                var jointBytesRange = GetJointBytesRange(filteredBytesRange, part);

                if (jointBytesRange.HasValue)
                {
                    // Example: parts of sizes 100 and 50 with offsets 0 and 200, and range 80 to
                    // 120. The first window, 0-99, overlaps at 80-99, giving offset 0 + 80 = 80
                    // and size 20. The second window, 100-149, overlaps at 100-120, giving offset
                    // 200 + 0 = 200 and size 21. That is 41 bytes in total, matching 120 - 80 + 1.
                    var partFilteredBytesRangeStart = jointBytesRange.Value.Start - part.Start;
                    // The +1 turns the inclusive end into a byte count.
                    var partFilteredBytesRangeSize = jointBytesRange.Value.End - jointBytesRange.Value.Start + 1;

                    // Address and AuthHeaderValue are copied unchanged; only the offset into the
                    // part and the size are narrowed.
                    var filteredPartInfo = new AppRemotePackageSourcePartInfo(
                        partInfo.Address,
                        new BytesCount(partInfo.Offset + partFilteredBytesRangeStart),
                        new BytesCount(partFilteredBytesRangeSize),
                        partInfo.AuthHeaderValue);

                    filteredPartsInfo.Add(filteredPartInfo);
                }

                // Advanced for every part, whether it overlapped or not, so later parts keep their
                // true positions.
                startBytesPosition += partInfo.Size;
            }

            // The result keeps part order and holds only the overlapping parts. An empty part
            // list, or no overlap at all, gives an empty array.
            return filteredPartsInfo.AsImmutable();
        }

        [NotNull]
        private ImmutableArray<AppRemotePackageSourcePartInfo> DelegateExecute(
            [NotNull] ImmutableArray<AppRemotePackageSourcePartInfo> partsInfo,
            [NotNull] BytesRange filteredBytesRange)
        {
            // Checked before the try, so failures here are neither logged nor wrapped.
            Arg.IsValid(partsInfo, nameof(partsInfo));
            Arg.IsValid(filteredBytesRange, nameof(filteredBytesRange));

            try
            {
                return Execute(partsInfo,filteredBytesRange);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a called delegate is rethrown as is; any other
                // exception is wrapped below.
                LogError("GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        [NotNull]
        public GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRangeDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer([NotNull] ContainerBuilder builder)
        {
            // The factory resolves GetJointBytesRangeDelegate, so that delegate has to be
            // registered in the same container or resolution fails.
            builder.Register<GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRangeDelegate>(context =>
            {
                var instance = new GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange(
                    context.Resolve<GetJointBytesRangeDelegate>(),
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
