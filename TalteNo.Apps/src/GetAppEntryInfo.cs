/*
 * Describes one entry of an app: its path, whether it is a directory or a file, and the version id
 * from its metadata entry. It returns null when the path has no metadata entry or is reported as
 * neither a directory nor a file. Execute builds the full path with GetAppEntryFullPath, looks the
 * path up with GetAppMetaDataEntry, then probes DoesDirExist and DoesFileExist. GetAppEntriesInfo
 * asks a GetAppEntryInfoDelegate, the type this class registers, about each metadata entry.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppEntryInfo
    {
        private AppEntryInfo? Execute(App app, AppPath path)
        {
            // The full path is computed before the metadata lookup, so GetAppEntryFullPath runs,
            // and can fail, even for paths that turn out to have no metadata entry.
            Path fullPath = GetAppEntryFullPath(app, path);

            AppMetaDataEntry? metaDataEntry = GetAppMetaDataEntry(app, path);
            // Metadata decides membership: a path that exists on disk but has no metadata entry
            // gives null, and neither existence check runs.
            if (metaDataEntry == null)
            {
                return null;
            }

            // Directory is tested first, so if both checks report true the entry is typed as a
            // directory. In either case the version id comes from the metadata entry, not from the
            // disk.
            if (DoesDirExist(fullPath))
            {
                return new AppEntryInfo(path, AppEntryType.Directory, metaDataEntry.Value.VersionId);
            }

            if (DoesFileExist(fullPath))
            {
                return new AppEntryInfo(path, AppEntryType.File, metaDataEntry.Value.VersionId);
            }

            // A metadata entry whose path is neither a directory nor a file also yields null,
            // which GetAppEntriesInfo drops from its list.
            return null;
        }

        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        public GetAppMetaDataEntryDelegate GetAppMetaDataEntry { get; }

        public DoesFileExistDelegate DoesFileExist { get; }

        public DoesDirExistDelegate DoesDirExist { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppEntryInfo(
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            GetAppMetaDataEntryDelegate getAppMetaDataEntry,
            DoesFileExistDelegate doesFileExist,
            DoesDirExistDelegate doesDirExist,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(getAppMetaDataEntry);
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(doesDirExist);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryFullPath = getAppEntryFullPath;
            GetAppMetaDataEntry = getAppMetaDataEntry;
            DoesFileExist = doesFileExist;
            DoesDirExist = doesDirExist;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The optional handler receives any UnauthorizedAccess from the dependencies and decides
        /// the result.
        /// </summary>
        private AppEntryInfo? DelegateExecute(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(app, path);
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                object returnValue = onUnauthorizedAccess(exception);
                if (returnValue == null)
                {
                    return null;
                }

                // A non-null handler result must hold an AppEntryInfo. Otherwise the cast throws
                // from inside this catch block, beyond the reach of the clauses below.
                return (AppEntryInfo?) returnValue;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppEntryInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppEntryInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppEntryInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppEntryInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// All seven dependencies are resolved when the delegate is resolved, so each needs a
        /// registration, including the GetAppEntryFullPath one from this namespace.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var function = new GetAppEntryInfo(
                    context.Resolve<GetAppEntryFullPathDelegate>(),
                    context.Resolve<GetAppMetaDataEntryDelegate>(),
                    context.Resolve<DoesFileExistDelegate>(),
                    context.Resolve<DoesDirExistDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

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
    }
}
