/*
 * Opens a new writable file at a path inside an app and hands the open stream to the caller. It
 * refuses a path that the metadata already registers as a file or directory, moves aside any
 * unregistered item at the full path, then creates the file. The caller of the delegate from
 * GetDelegate receives the disposable stream and is responsible for disposing it. Its handlers can
 * turn conflict and access errors into a substitute stream or into null.
 */
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Apps
{
    public class CreateAppFile
    {
        private IFileWriteStreamDisposable Execute(
            App app,
            AppPath path)
        {
            // Check preconditions.
            AppEntryInfo? currentEntryInfo = GetAppEntryInfo(app, path);

            // There's already a file registered in the path.
            if (currentEntryInfo?.Type == AppEntryType.File)
            {
                // A registered file is never overwritten here, so the path must be free in the
                // metadata. A null lookup result passes both checks, because the lifted
                // comparisons are false.
                throw new ConflictingAppFile(app, path);
            }

            // There's a directory in the path, not file.
            if (currentEntryInfo?.Type == AppEntryType.Directory)
            {
                throw new ConflictingAppDir(app, path);
            }

            // Try create as many dirs in the path as possible. Create last file to get handle.
            var fullPath = GetAppEntryFullPath(app, path);

            // Clears any unregistered leftover at the full path before creation, so that
            // CreateFile does not meet a file or directory there.
            MoveDirOrFileToSafePlace(fullPath);
            // Both conflict callbacks throw UnpredictedException, so CreateFile either returns a
            // stream or the call ends with an exception.
            IFileWriteStreamDisposable fileStream = CreateFile(
                fullPath,
                onConflictingFile: e =>
                {
                    // That should never happen.
                    throw new UnpredictedException(e);
                },
                onConflictingDir: e =>
                {
                    // That should never happen.
                    throw new UnpredictedException(e);
                });

            // Checks that CreateFile, an injected delegate, did not hand back null before the
            // stream is returned.
            Assert.IsNotNullFromDelegate(fileStream);

            return fileStream;
        }

        public CreateFileDelegate CreateFile { get; }
        public MoveDirOrFileToSafePlaceDelegate MoveDirOrFileToSafePlace { get; }
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All seven delegates must be non-null; they are stored in get-only properties.
        /// </summary>
        public CreateAppFile(
            CreateFileDelegate createFile,
            MoveDirOrFileToSafePlaceDelegate moveDirOrFileToSafePlace,
            GetAppEntryInfoDelegate getAppEntryInfo,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(createFile);
            Assert.IsNotNull(moveDirOrFileToSafePlace);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CreateFile = createFile;
            MoveDirOrFileToSafePlace = moveDirOrFileToSafePlace;
            GetAppEntryInfo = getAppEntryInfo;
            GetAppEntryFullPath = getAppEntryFullPath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Unlike CreateAppDir, the handlers here return a value, so a handler can supply its own
        /// stream in place of the failed creation.
        /// </summary>
        private IFileWriteStreamDisposable DelegateExecute(
            App app,
            AppPath path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<ConflictingAppFile> onConflictingAppFile,
            HandleExceptionAndReturnDelegate<ConflictingAppDir> onConflictingAppDir)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(
                    app,
                    path);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                object r = onUnauthorizedAccess(e);

                // A null handler result becomes a null stream. Any other result is cast, and a
                // result of another type throws InvalidCastException inside the catch block, which
                // escapes without logging or wrapping.
                if (r == null)
                {
                    return null;
                }

                return (IFileWriteStreamDisposable)r;
            }
            catch (ConflictingAppFile e)
            {
                // The conflict handlers follow the same pattern. When these exceptions come from
                // the metadata checks, they are raised before anything is moved or created, so the
                // handler sees the file system unchanged by this call.
                if (onConflictingAppFile == null)
                {
                    throw;
                }

                object r = onConflictingAppFile(e);

                if (r == null)
                {
                    return null;
                }

                return (IFileWriteStreamDisposable)r;
            }
            catch (ConflictingAppDir e)
            {
                if (onConflictingAppDir == null)
                {
                    throw;
                }

                object r = onConflictingAppDir(e);

                if (r == null)
                {
                    return null;
                }

                return (IFileWriteStreamDisposable)r;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(CreateAppFile)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures that are already fatal are rethrown unchanged after logging, and the
                // general clause below wraps anything else once.
                LogError($"{nameof(CreateAppFile)} failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError($"{nameof(CreateAppFile)} finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public CreateAppFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolution builds a new CreateAppFile from the resolved dependencies and returns
        /// its bound DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<CreateAppFileDelegate>(
                context =>
                {
                    var createFile = context.Resolve<CreateFileDelegate>();
                    var moveDirOrFileToSafePlace = context.Resolve<MoveDirOrFileToSafePlaceDelegate>();
                    var getAppEntryInfo = context.Resolve<GetAppEntryInfoDelegate>();
                    var getAppEntryFullPath = context.Resolve<GetAppEntryFullPathDelegate>();
                    var log = context.Resolve<LogDelegate>();
                    var beginLogRegion = context.Resolve<BeginLogRegionDelegate>();
                    var endLogRegion = context.Resolve<EndLogRegionDelegate>();

                    var createAppFile = new CreateAppFile(
                        createFile,
                        moveDirOrFileToSafePlace,
                        getAppEntryInfo,
                        getAppEntryFullPath,
                        log,
                        beginLogRegion,
                        endLogRegion);

                    return createAppFile.GetDelegate();
                });
        }

        /// <summary>
        /// The log level is the only difference between these helpers.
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
