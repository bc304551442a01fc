/*
 * Creates a directory inside an app and records it in the app's metadata with a version id. It
 * first consults the metadata and refuses paths already registered as a directory or a file. It
 * then moves aside whatever unregistered item sits at the full path, creates the directory, and
 * only then writes the metadata entry. Callers use the delegate from GetDelegate, whose wrapper
 * lets them handle access and conflict errors or receive them as exceptions, while unexpected
 * failures become FunctionFatalError.
 */
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Apps
{
    public class CreateAppDir
    {
        private void Execute(
            App app,
            AppPath path,
            AppVersionId versionId)
        {
            // Check preconditions.
            AppEntryInfo? currentEntryInfo = GetAppEntryInfo(app, path);

            // There's already a directory registered in the path.
            if (currentEntryInfo?.Type == AppEntryType.Directory)
            {
                // An already registered directory is reported as a conflict rather than reused.
                // When the lookup returns null, both lifted comparisons are false and neither
                // throw runs, so an unregistered path goes on to creation.
                throw new ConflictingAppDir(app, path);
            }

            // There's a file in the path, not a directory.
            if (currentEntryInfo?.Type == AppEntryType.File)
            {
                throw new ConflictingAppFile(app, path);
            }

            // Try create as many dirs in the path as possible
            Path fullPath = GetAppEntryFullPath(app, path);

            // Runs before CreateDir so that an unregistered leftover at the target, file or
            // directory, does not block creation. Registered entries were rejected above, so only
            // unregistered content is moved here.
            MoveDirOrFileToSafePlace(fullPath);
            // The conflicting-file callback throws UnpredictedException, so a file still present
            // at the path ends the call with an exception. That happens before
            // SetAppMetaDataEntry, so no entry is recorded for a directory that was not created.
            CreateDir(
                fullPath,
                onConflictingFile: e =>
                    {
                        // That should never happen.
                        throw new UnpredictedException(e);
                    });

            // Save new entry.
            SetAppMetaDataEntry(app, path, versionId);
        }

        public CreateDirDelegate CreateDir { get; }
        public MoveDirOrFileToSafePlaceDelegate MoveDirOrFileToSafePlace { get; }
        public SetAppMetaDataEntryDelegate SetAppMetaDataEntry { get; }
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Each of the eight delegates must be non-null; they are kept in get-only properties.
        /// </summary>
        public CreateAppDir(
            CreateDirDelegate createDir,
            MoveDirOrFileToSafePlaceDelegate moveDirOrFileToSafePlace,
            SetAppMetaDataEntryDelegate setAppMetaDataEntry,
            GetAppEntryInfoDelegate getAppEntryInfo,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(createDir);
            Assert.IsNotNull(moveDirOrFileToSafePlace);
            Assert.IsNotNull(setAppMetaDataEntry);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CreateDir = createDir;
            MoveDirOrFileToSafePlace = moveDirOrFileToSafePlace;
            SetAppMetaDataEntry = setAppMetaDataEntry;
            GetAppEntryInfo = getAppEntryInfo;
            GetAppEntryFullPath = getAppEntryFullPath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Argument checks run before any metadata lookup or file system change.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            AppVersionId versionId,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<ConflictingAppDir> onConflictingAppDir,
            HandleExceptionDelegate<ConflictingAppFile> onConflictingAppFile)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                Execute(
                    app,
                    path,
                    versionId);

                // A successful call also returns null; the object result carries nothing on any
                // normal return.
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Each expected error follows the same rule: without a handler it propagates as
                // is, and with a handler it is passed on and the call returns null. For the two
                // conflict cases raised by the metadata checks, the throw comes before anything is
                // moved or created.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (ConflictingAppDir e)
            {
                if (onConflictingAppDir == null)
                {
                    throw;
                }

                onConflictingAppDir(e);

                return null;
            }
            catch (ConflictingAppFile e)
            {
                if (onConflictingAppFile == null)
                {
                    throw;
                }

                onConflictingAppFile(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(CreateAppDir)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures that are already fatal are logged and rethrown as they are rather than
                // wrapped again.
                LogError($"{nameof(CreateAppDir)} failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Anything not matched by the clauses above is logged with its exception and
                // wrapped in FunctionFatalError.
                LogError($"{nameof(CreateAppDir)} finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public CreateAppDirDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolution of the delegate resolves the eight dependencies and builds a new
        /// CreateAppDir around them.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<CreateAppDirDelegate>(
                context =>
                {
                    var createDir = context.Resolve<CreateDirDelegate>();
                    var moveDirOrFileToSafePlace = context.Resolve<MoveDirOrFileToSafePlaceDelegate>();
                    var setAppMetaDataEntry = context.Resolve<SetAppMetaDataEntryDelegate>();
                    var getAppEntryInfo = context.Resolve<GetAppEntryInfoDelegate>();
                    var getAppEntryFullPath = context.Resolve<GetAppEntryFullPathDelegate>();
                    var log = context.Resolve<LogDelegate>();
                    var beginLogRegion = context.Resolve<BeginLogRegionDelegate>();
                    var endLogRegion = context.Resolve<EndLogRegionDelegate>();

                    var createAppDir = new CreateAppDir(
                        createDir,
                        moveDirOrFileToSafePlace,
                        setAppMetaDataEntry,
                        getAppEntryInfo,
                        getAppEntryFullPath,
                        log,
                        beginLogRegion,
                        endLogRegion);

                    return createAppDir.GetDelegate();
                });
        }

        /// <summary>
        /// The log helpers differ only in the LogMessageType they attach.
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
    }
}
