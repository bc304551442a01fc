/*
 * Decides whether an app's root directory exists by trying to read its metadata file, first at the
 * current path and then, unless the app overrides the metadata file name, at each deprecated path
 * in turn. A successful read at any candidate means true. A missing file, a file that fails to
 * deserialize, or one with an unsupported format version just moves the search on to the next
 * candidate. Access denial on any read becomes UnauthorizedAccessToAppRootDir, which the delegate
 * wrapper either rethrows or hands to the caller's handler.
 */
using System;
using TalteNo.Core.CSharp;
using Autofac;
using TalteNo.Core.IO;
using TalteNo.Apps.Serialization;

namespace TalteNo.Apps
{
    public class DoesAppRootDirExist
    {
        /// <summary>
        /// Each call in Execute passes four typed handlers that decide what each kind of read
        /// failure turns into.
        /// </summary>
        public ReadAppMetaDataFromFileDelegate ReadAppMetaDataFromFile { get; }

        public GetAppMetaDataFilePathDelegate GetAppMetaDataFilePath { get; }

        /// <summary>
        /// Supplies older metadata locations, tried in enumeration order only when the primary read
        /// yields nothing and no override file name is set.
        /// </summary>
        public GetAppMetaDataDeprecatedFilePathsDelegate GetAppMetaDataDeprecatedFilePaths { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public DoesAppRootDirExist(ReadAppMetaDataFromFileDelegate readAppMetaDataFromFile, GetAppMetaDataFilePathDelegate getAppMetaDataFilePath, GetAppMetaDataDeprecatedFilePathsDelegate getAppMetaDataDeprecatedFilePaths, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(readAppMetaDataFromFile);
            Assert.IsNotNull(getAppMetaDataFilePath);
            Assert.IsNotNull(getAppMetaDataDeprecatedFilePaths);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ReadAppMetaDataFromFile = readAppMetaDataFromFile;
            GetAppMetaDataFilePath = getAppMetaDataFilePath;
            GetAppMetaDataDeprecatedFilePaths = getAppMetaDataDeprecatedFilePaths;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Entry point behind the delegate. The null check on app sits outside the try, so its
        /// failure is not wrapped in FunctionFatalError. Catch order matters because the final
        /// Exception clause would otherwise absorb the specific cases. A cancellation or an
        /// existing FunctionFatalError is logged and rethrown unchanged, while any other exception
        /// is logged and wrapped in a new FunctionFatalError.
        /// </summary>
        private bool DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccessToAppRootDir e)
            {
                // Without a handler the access exception reaches the caller unchanged.
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }
                else
                {
                    // The handler returns an object. Null counts as false, and anything else is
                    // unboxed as bool, so the handler chooses what existence to report when access
                    // is denied.
                    var result = onUnauthorizedAccessToAppRootDir(e);
                    return result != null && (bool) result;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DoesAppRootDirExist has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Any other function failures
            {
                LogError("DoesAppRootDirExist failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DoesAppRootDirExist finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Binds DelegateExecute to this instance, so the returned delegate keeps the injected
        /// dependencies reachable.
        /// </summary>
        public DoesAppRootDirExistDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for DoesAppRootDirExistDelegate rather than for the class, so
        /// consumers depend only on the delegate type. Under Autofac's default lifetime, each
        /// resolution builds a new instance.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new DoesAppRootDirExist(
                context.Resolve<ReadAppMetaDataFromFileDelegate>(),
                context.Resolve<GetAppMetaDataFilePathDelegate>(),
                context.Resolve<GetAppMetaDataDeprecatedFilePathsDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Returns true on the first candidate that yields metadata. Example: the primary file is
        /// missing, there is no override, and the deprecated paths are [old1, old2]. If old1 fails
        /// to deserialize and old2 reads fine, the result is true after three reads. If old2 were
        /// also missing, the result would be false.
        /// </summary>
        private bool Execute(App app)
        {
            var readResult = ReadAppMetaDataFromFile(GetAppMetaDataFilePath(app),
                (UnauthorizedAccess e) =>
                {
                    // The handler throws instead of returning null, so a permission problem aborts
                    // the search rather than being reported as a missing dir.
                    throw new UnauthorizedAccessToAppRootDir();
                },
                (NotExistingFile e) =>
                {
                    return null;
                },
                (MetaDataDeserializeFailure e) =>
                {
                    return null;
                },
                (UnsupportedMetaDataFormatVersion e) =>
                {
                    return null;
                });

            if (readResult.HasValue)
            {
                return true;
            }

            // With an override file name, only the primary path is checked and the deprecated
            // locations are skipped.
            if (!app.OverrideMetaDataFileName.HasValue)
            {
                foreach (var metaFilePath in GetAppMetaDataDeprecatedFilePaths(app))
                {
                    // Uses the same failure mapping as the primary read, so deprecated files
                    // follow identical rules.
                    var readResultAfterDeprecatedPath = ReadAppMetaDataFromFile(metaFilePath,
                        (UnauthorizedAccess e) =>
                        {
                            throw new UnauthorizedAccessToAppRootDir();
                        },
                        (NotExistingFile e) =>
                        {
                            return null;
                        },
                        (MetaDataDeserializeFailure e) =>
                        {
                            return null;
                        },
                        (UnsupportedMetaDataFormatVersion e) =>
                        {
                            return null;
                        });

                    if (readResultAfterDeprecatedPath.HasValue)
                    {
                        return true;
                    }
                }
            }

            // Reached when no candidate produced metadata, including when the deprecated path list
            // is empty.
            return false;
        }

        #region Log helpers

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
