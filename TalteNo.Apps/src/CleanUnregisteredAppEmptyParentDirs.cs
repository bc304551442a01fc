/*
 * Removes empty directories above a given app entry, walking up one parent at a time. The walk
 * stops at the app root, at the first parent that has its own registered entry, or at the first
 * directory that turns out not to be empty. All work runs through injected delegates for path
 * lookup, metadata lookup and deletion. Callers reach it through the delegate from GetDelegate,
 * whose wrapper checks arguments, routes UnauthorizedAccess to an optional handler and turns other
 * failures into FunctionFatalError.
 */
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Apps
{
    public class CleanUnregisteredAppEmptyParentDirs
    {
        /// <summary>
        /// The entry at path itself is never touched; the first loop step moves straight to its
        /// parent. Example: for a/b/c the loop tries a/b, then a, then ends when no parent is
        /// returned, unless a/b is registered or not empty first.
        /// </summary>
        private void Execute(
            App app,
            AppPath path)
        {
            // Delete parent dirs of the entry in app directory if they're still empty.

            // Stop searching at first not empty dir.
            bool lastDirNotEmpty = false;

            // Start with given entry path.
            AppPath? parentPath = path;

            // Stop at the first not empty dir.
            while (lastDirNotEmpty == false)
            {
                // Get parent path of the given parentPath.
                parentPath = GetParentAppPath(parentPath.Value);

                // Stop at the app's root dir.
                if (parentPath == null)
                {
                    return;
                }

                // Do not delete the dir if there's something registered inside.
                if (GetAppEntryInfo(app, parentPath.Value) != null)
                {
                    return;
                }

                // Delete if empty.
                Path parentAppEntryFullPath = GetAppEntryFullPath(app, parentPath.Value);
                // After a deletion attempt, only this callback can end the loop. When the
                // directory holds anything, it sets lastDirNotEmpty and the loop stops, since
                // every higher parent then contains that directory and cannot be empty either.
                DeleteDirIfExists(
                    parentAppEntryFullPath,
                    onNotEmptyDir: e => lastDirNotEmpty = true);
            }
        }

        public DeleteDirIfExistsDelegate DeleteDirIfExists { get; }
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }
        public GetParentAppPathDelegate GetParentAppPath { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All seven delegates must be non-null; they are stored once in get-only properties.
        /// </summary>
        public CleanUnregisteredAppEmptyParentDirs(
            DeleteDirIfExistsDelegate deleteDirIfExists,
            GetAppEntryInfoDelegate getAppEntryInfo,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            GetParentAppPathDelegate getParentAppPath,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deleteDirIfExists);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(getParentAppPath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteDirIfExists = deleteDirIfExists;
            GetAppEntryInfo = getAppEntryInfo;
            GetAppEntryFullPath = getAppEntryFullPath;
            GetParentAppPath = getParentAppPath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Matches the delegate signature handed out by GetDelegate and returns null on every
        /// normal return; the object result carries no value.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                Execute(
                    app,
                    path);

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the UnauthorizedAccess propagates unchanged. With one, the
                // handler receives it and the call returns null. An exception thrown by the
                // handler escapes directly, because sibling catch clauses do not catch it.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(CleanUnregisteredAppEmptyParentDirs)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures that are already fatal are logged and rethrown as they are, so the
                // general clause below does not wrap them again.
                LogError($"{nameof(CleanUnregisteredAppEmptyParentDirs)} failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError($"{nameof(CleanUnregisteredAppEmptyParentDirs)} finished with fatal error.", e);
                // Any other exception is logged with its details and wrapped, so callers see one
                // fatal type for unexpected failures.
                throw new FunctionFatalError(e);
            }
        }

        public CleanUnregisteredAppEmptyParentDirsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for the delegate type. Each resolution resolves the seven
        /// dependencies, builds a fresh instance and returns its bound DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<CleanUnregisteredAppEmptyParentDirsDelegate>(
                context =>
                {
                    var deleteDirIfExists = context.Resolve<DeleteDirIfExistsDelegate>();
                    var getAppEntryInfo = context.Resolve<GetAppEntryInfoDelegate>();
                    var getAppEntryFullPath = context.Resolve<GetAppEntryFullPathDelegate>();
                    var getParentAppPath = context.Resolve<GetParentAppPathDelegate>();
                    var log = context.Resolve<LogDelegate>();
                    var beginLogRegion = context.Resolve<BeginLogRegionDelegate>();
                    var endLogRegion = context.Resolve<EndLogRegionDelegate>();

                    var cleanUnregisteredAppEmptyParentDirs = new CleanUnregisteredAppEmptyParentDirs(
                        deleteDirIfExists,
                        getAppEntryInfo,
                        getAppEntryFullPath,
                        getParentAppPath,
                        log,
                        beginLogRegion,
                        endLogRegion);

                    return cleanUnregisteredAppEmptyParentDirs.GetDelegate();
                });
        }

        /// <summary>
        /// Each log helper wraps the message and optional exception in a LogMessage with a fixed
        /// level.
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
