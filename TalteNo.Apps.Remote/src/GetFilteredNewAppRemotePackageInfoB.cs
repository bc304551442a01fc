/*
 * Selects file entries from a package description by path and hands the result to the
 * method-dispatching filter. An entry is kept when it has data info and its path is in the data
 * list, or when it has patch info and its path is in the patch list. Kept entries stay in the
 * package's own order. The full original package info and the selected entries are then passed to
 * the GetFilteredNewAppRemotePackageInfoA delegate, which returns the trimmed package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemotePackageInfoB
    {
        public GetFilteredNewAppRemotePackageInfoADelegate GetFilteredNewAppRemotePackageInfoA { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Only the A-level filter and the logging delegates are stored; the format-specific work
        /// happens behind that delegate.
        /// </summary>
        public GetFilteredNewAppRemotePackageInfoB(GetFilteredNewAppRemotePackageInfoADelegate getFilteredNewAppRemotePackageInfoA, LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredNewAppRemotePackageInfoA);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredNewAppRemotePackageInfoA = getFilteredNewAppRemotePackageInfoA;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppRemotePackageInfo Execute(AppRemotePackageInfo info, ImmutableArray<AppPath> dataFiles,
            ImmutableArray<AppPath> patchFiles)
        {
            // The hash sets make each path lookup constant-time and collapse duplicate paths in
            // the input lists; matching relies on AppPath equality and hashing.
            var dataFilesSet = new HashSet<AppPath>(dataFiles);
            var patchFilesSet = new HashSet<AppPath>(patchFiles);

            // The filter runs over info.FilesInfo, so output order follows the package. Requested
            // paths that match no entry are ignored rather than reported.
            ImmutableArray<AppRemotePackageFileInfo> newFilesInfo = info.FilesInfo
                .Where(x =>
                {
                    // The list is chosen by what the entry holds, not by the path alone. An entry
                    // with only patch info whose path appears only in dataFiles is dropped; an
                    // entry with both kinds of info is kept if its path is in either list.
                    if (x.DataFileInfo.HasValue && dataFilesSet.Contains(x.Path))
                    {
                        return true;
                    }

                    if (x.PatchFileInfo.HasValue && patchFilesSet.Contains(x.Path))
                    {
                        return true;
                    }

                    return false;
                }).AsImmutable();

            // The untrimmed info is passed along with the selected entries, because the next step
            // needs the full sources and chunk data to cut them down.
            return GetFilteredNewAppRemotePackageInfoA(info, newFilesInfo);
        }

        /// <summary>
        /// All three arguments are validated before filtering. Errors follow the shared pattern:
        /// cancellation and FunctionFatalError are rethrown as is, and anything else is logged and
        /// wrapped in FunctionFatalError.
        /// </summary>
        private AppRemotePackageInfo DelegateExecute(AppRemotePackageInfo info, ImmutableArray<AppPath> dataFiles,
            ImmutableArray<AppPath> patchFiles)
        {
            Arg.IsValid(info, nameof(info));
            Arg.IsValid(dataFiles, nameof(dataFiles));
            Arg.IsValid(patchFiles, nameof(patchFiles));

            try
            {
                return Execute(info, dataFiles, patchFiles);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilteredNewAppRemotePackageInfoB has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFilteredNewAppRemotePackageInfoB failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetFilteredNewAppRemotePackageInfoB finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetFilteredNewAppRemotePackageInfoBDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The A-level delegate is resolved here, so the whole filtering chain beneath it must be
        /// registered for this resolve to succeed.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetFilteredNewAppRemotePackageInfoBDelegate>(context =>
                {
                    var dependency = new GetFilteredNewAppRemotePackageInfoB(
                        context.Resolve<GetFilteredNewAppRemotePackageInfoADelegate>(),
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
