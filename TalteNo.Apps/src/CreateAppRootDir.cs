/*
 * Turns the app's path into an app root dir in one checked step: it creates the dir, uses two
 * flags to decide whether an existing app root dir or a non-empty plain dir may be taken over,
 * then writes default metadata. Execute does the work and signals each refusal by throwing one of
 * four exception types. DelegateExecute catches each of these and passes it to its own optional
 * handler, rethrowing when that handler is null. Both methods are private, so the work is reached
 * only through the delegate that GetDelegate returns and RegisterInContainer registers.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Creates the app root dir. The two flags decide whether another app's root dir or a non-empty
    /// dir is accepted instead of being reported.
    /// </summary>
    public delegate object CreateAppRootDirDelegate(App app, bool isOverwritingOtherAppRootDirAllowed, bool isAppNotEmptyRootDirAllowed, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir, HandleExceptionDelegate<FileIsConflictingWithAppRootDir> onFileIsConflictingWithAppRootDir, HandleExceptionDelegate<OtherAppRootDirIsConflictingWithAppRootDir> onOtherAppRootDirIsConflictingWithAppRootDir, HandleExceptionDelegate<AppRootDirIsNotEmpty> onAppRootDirIsNotEmpty);

    /// <summary>
    /// Makes the app's dir an app root dir: the dir is created when missing and default metadata is
    /// written into it, which is what DoesAppRootDirExist looks for.
    /// </summary>
    public class CreateAppRootDir
    {
        public CreateDirDelegate CreateDir { get; }

        public IsDirEmptyDelegate IsDirEmpty { get; }

        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }

        public GetDefaultAppMetaDataDelegate GetDefaultAppMetaData { get; }

        public WriteAppMetaDataCacheDelegate WriteAppMetaDataCache { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is asserted non-null here, so the methods below call them without
        /// checks of their own.
        /// </summary>
        public CreateAppRootDir(
            CreateDirDelegate createDir,
            IsDirEmptyDelegate isDirEmpty,
            DoesAppRootDirExistDelegate doesAppRootDirExist,
            GetDefaultAppMetaDataDelegate getDefaultAppMetaData,
            WriteAppMetaDataCacheDelegate writeAppMetaDataCache,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(createDir);
            Assert.IsNotNull(isDirEmpty);
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(getDefaultAppMetaData);
            Assert.IsNotNull(writeAppMetaDataCache);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CreateDir = createDir;
            IsDirEmpty = isDirEmpty;
            DoesAppRootDirExist = doesAppRootDirExist;
            GetDefaultAppMetaData = getDefaultAppMetaData;
            WriteAppMetaDataCache = writeAppMetaDataCache;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, bool isOverwritingOtherAppRootDirAllowed, bool isAppNotEmptyRootDirAllowed)
        {
            // Runs before the checks below, so they run only once the dir exists. Its access and
            // conflict failures are rethrown as this function's own exception types, which
            // DelegateExecute passes to the matching handlers.
            CreateDir(
                app.Path,
                e => throw new UnauthorizedAccessToAppRootDir(e),
                e => throw new FileIsConflictingWithAppRootDir(e));

            // Readable metadata in the dir means it is already an app root dir; overwriting it
            // starts the app from the default metadata.
            if (DoesAppRootDirExist(app))
            {
                // With the flag true, control falls through and the default metadata below
                // replaces the existing one. Emptiness is not checked for a dir that is already an
                // app root dir.
                if (!isOverwritingOtherAppRootDirAllowed)
                {
                    throw new OtherAppRootDirIsConflictingWithAppRootDir();
                }
            }
            else if (!isAppNotEmptyRootDirAllowed &&
                     !IsDirEmpty(app.Path, e => throw new UnauthorizedAccessToAppRootDir(e)))
            {
                // Reached only for a dir that is not an app root dir. With
                // isAppNotEmptyRootDirAllowed true, the && short-circuits and IsDirEmpty is not
                // called. With it false, a dir holding anything, such as one stray file, is
                // refused here.
                throw new AppRootDirIsNotEmpty();
            }

            // The cache is set before the write because WriteAppMetaDataCache receives only the
            // app. If the write throws, the app is left holding the default cache.
            app.MetaDataCache = GetDefaultAppMetaData();

            // Access errors while writing share the type used for creating the dir and for the
            // emptiness check, so one handler covers all three.
            WriteAppMetaDataCache(app, e => throw new UnauthorizedAccessToAppRootDir(e));
        }

        /// <summary>
        /// The returned object is null on every path that does not throw, whether Execute succeeded
        /// or a handler took the error.
        /// </summary>
        private object DelegateExecute(
            App app,
            bool isOverwritingOtherAppRootDirAllowed,
            bool isAppNotEmptyRootDirAllowed,
            HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
            HandleExceptionDelegate<FileIsConflictingWithAppRootDir> onFileIsConflictingWithAppRootDir,
            HandleExceptionDelegate<OtherAppRootDirIsConflictingWithAppRootDir> onOtherAppRootDirIsConflictingWithAppRootDir,
            HandleExceptionDelegate<AppRootDirIsNotEmpty> onAppRootDirIsNotEmpty)
        {
            // Checked before the try, so a null app is neither logged nor wrapped in
            // FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                Execute(app, isOverwritingOtherAppRootDirAllowed, isAppNotEmptyRootDirAllowed);
                return null;
            }
            catch (UnauthorizedAccessToAppRootDir exception)
            {
                // A null handler means the caller wants the exception itself; throw; keeps its
                // original stack trace.
                if (onUnauthorizedAccessToAppRootDir == null) { throw; }
                // An exception thrown by the handler leaves this method unchanged, because sibling
                // catch clauses do not catch exceptions raised inside a catch block.
                onUnauthorizedAccessToAppRootDir(exception);
                return null;
            }
            catch (FileIsConflictingWithAppRootDir exception)
            {
                if (onFileIsConflictingWithAppRootDir == null) { throw; }
                onFileIsConflictingWithAppRootDir(exception);
                return null;
            }
            catch (OtherAppRootDirIsConflictingWithAppRootDir exception)
            {
                if (onOtherAppRootDirIsConflictingWithAppRootDir == null) { throw; }
                onOtherAppRootDirIsConflictingWithAppRootDir(exception);
                return null;
            }
            catch (AppRootDirIsNotEmpty exception)
            {
                if (onAppRootDirIsNotEmpty == null) { throw; }
                onAppRootDirIsNotEmpty(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown as is, so the general catch
                // below does not turn it into a fatal error.
                LogInfo("CreateAppRootDir has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested function is rethrown as is, so it is not
                // wrapped a second time.
                LogError("CreateAppRootDir failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is logged with its exception and reaches callers wrapped as
                // FunctionFatalError.
                LogError("CreateAppRootDir finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public CreateAppRootDirDelegate GetDelegate()
        {
            // The method group binds to this instance, so the delegate keeps the injected
            // dependencies alive for as long as callers hold it.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The lambda returns the delegate, so Autofac registers the component as
            // CreateAppRootDirDelegate. It builds a new instance from the resolved dependencies
            // for each resolution.
            builder.Register(context => new CreateAppRootDir(
                    context.Resolve<CreateDirDelegate>(),
                    context.Resolve<IsDirEmptyDelegate>(),
                    context.Resolve<DoesAppRootDirExistDelegate>(),
                    context.Resolve<GetDefaultAppMetaDataDelegate>(),
                    context.Resolve<WriteAppMetaDataCacheDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// The four helpers differ only in the level stamped on the LogMessage passed to Log; the
        /// exception is optional and may be null.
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
