/*
 * Builds a narrowed copy of one package source. For each requested byte range, the injected
 * per-range delegate picks out the slices of the source's parts that fall inside that range, and
 * all slices are joined into a new source info. Callers reach the work only through the delegate
 * from GetDelegate, which RegisterInContainer puts in the Autofac container. DelegateExecute
 * checks the arguments, runs Execute, and turns unexpected exceptions into FunctionFatalError
 * after logging them.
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
    public class GetFilteredNewAppRemotePackageSourceInfo
    {
        /// <summary>
        /// Maps the full part list of a source and one byte range to the parts clipped to that
        /// range; Execute calls it once per range.
        /// </summary>
        [NotNull] public GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRangeDelegate GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange { get; }

        [NotNull] public LogDelegate Log { get; }
        [NotNull] public BeginLogRegionDelegate BeginLogRegion { get; }
        [NotNull] public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemotePackageSourceInfo([NotNull] GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRangeDelegate getFilteredNewAppRemotePackageSourcePartsInfoForBytesRange,
            [NotNull] LogDelegate log,
            [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredNewAppRemotePackageSourcePartsInfoForBytesRange);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange = getFilteredNewAppRemotePackageSourcePartsInfoForBytesRange;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        [NotNull]
        private AppRemotePackageSourceInfo Execute(
            [NotNull] AppRemotePackageSourceInfo sourceInfo, 
            [NotNull, ItemNotNull] ImmutableArray<BytesRange> filteredBytesRanges)
        {
            // Slices are appended range by range in input order, so with ranges A then B all of
            // A's slices come before B's. Ranges that overlap each add their own slices for the
            // shared bytes. An empty range list yields a source info with no parts.
            List<AppRemotePackageSourcePartInfo> filteredPartsInfo = new List<AppRemotePackageSourcePartInfo>();

            foreach (var filteredBytesRange in filteredBytesRanges)
            {
                // Each call receives the source's original, unfiltered parts, so every range is
                // resolved on its own rather than against the slices kept for earlier ranges.
                var partsInfo = GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange(sourceInfo.PartsInfo, filteredBytesRange);
                filteredPartsInfo.AddRange(partsInfo);
            }

            return new AppRemotePackageSourceInfo(filteredPartsInfo.AsImmutable());
        }

        [NotNull]
        private AppRemotePackageSourceInfo DelegateExecute(
            [NotNull] AppRemotePackageSourceInfo sourceInfo,
            [NotNull, ItemNotNull] ImmutableArray<BytesRange> filteredBytesRanges)
        {
            // These checks run before the try block, so anything they throw reaches the caller
            // without being logged or wrapped.
            Arg.IsValid(sourceInfo, nameof(sourceInfo));
            Arg.IsValid(filteredBytesRanges, nameof(filteredBytesRanges));

            try
            {
                return Execute(sourceInfo, filteredBytesRanges);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unchanged, so callers can
                // still recognise it as cancellation.
                LogInfo("GetFilteredNewAppRemotePackageSourceInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError comes from a called delegate, such as the per-range one,
                // whose own DelegateExecute has already logged and wrapped its cause. It is
                // rethrown as is. This clause must stay ahead of the Exception clause, or the
                // error would be wrapped a second time.
                LogError("GetFilteredNewAppRemotePackageSourceInfo failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and wrapped, so failures inside
                // Execute reach callers as cancellation or FunctionFatalError.
                LogError("GetFilteredNewAppRemotePackageSourceInfo finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        [NotNull]
        public GetFilteredNewAppRemotePackageSourceInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer([NotNull] ContainerBuilder builder)
        {
            // Only the delegate type is registered, not this class. Each resolution runs the
            // factory, builds a new instance from the container's delegates and returns its bound
            // DelegateExecute.
            builder.Register<GetFilteredNewAppRemotePackageSourceInfoDelegate>(context =>
            {
                var instance = new GetFilteredNewAppRemotePackageSourceInfo(
                    context.Resolve<GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRangeDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>());

                return instance.GetDelegate();
            });
        }

        #region Log

        private void LogTrace(string message, Exception exception = null)
        {
            // Each level helper wraps the message and optional exception in a LogMessage of that
            // level and passes it to the injected Log delegate.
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
