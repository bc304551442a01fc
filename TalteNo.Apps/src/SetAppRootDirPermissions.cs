/*
 * Grants rights on the app root dir, and the mechanism depends on the platform. On POSIX systems
 * it ORs user bits into the root dir and every entry below it. On other platforms it adds one
 * inheritable allow rule to the root dir's access control list. Denied access from either branch
 * is rethrown as UnauthorizedAccessToAppRootDir, which DelegateExecute hands to the optional
 * handler; other failures become FunctionFatalError.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Sets permissions on the app root dir; denied access goes to the handler.
    /// </summary>
    public delegate object SetAppRootDirPermissionsDelegate(App app, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);

    /// <summary>
    /// Lets the app's files be read and written by the ones who run it: on POSIX the owner gets
    /// read and write rights (and search rights on dirs) throughout the root dir, on Windows the
    /// local users group gets full control, inherited by everything in the root dir.
    /// </summary>
    public class SetAppRootDirPermissions
    {
        /// <summary>
        /// On a POSIX dir the execute bit is what allows entering and searching it, so dirs get it
        /// and files do not.
        /// </summary>
        private const UnixFileMode DirMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

        /// <summary>
        /// This class adds no execute bit to a file, though bits already set stay.
        /// </summary>
        private const UnixFileMode FileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public SetAppRootDirPermissions(
            GetCurrentPlatformTypeDelegate getCurrentPlatformType,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getCurrentPlatformType);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetCurrentPlatformType = getCurrentPlatformType;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        // The branches follow the platform type that the host gives, which the analyzer can't see.
#pragma warning disable CA1416
        private void Execute(App app)
        {
            // Building a DirectoryInfo does not touch the disk. A missing dir fails later with an
            // exception other than UnauthorizedAccessException and ends as FunctionFatalError.
            var rootDir = new DirectoryInfo(app.Path);

            try
            {
                // Every platform type that is not POSIX takes the access-control branch.
                if (GetCurrentPlatformType().IsPosix())
                {
                    // Rights are only added; the other bits of each entry stay as they are.
                    rootDir.UnixFileMode |= DirMode;

                    // Walks all descendants recursively and sets the mode one entry at a time. For
                    // root/a/b.txt, root and a get DirMode and b.txt gets FileMode.
                    foreach (FileSystemInfo entry in rootDir.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                    {
                        // The mode is ORed in. For example, a file at 0444 becomes 0644, and a
                        // file already at 0644 is unchanged.
                        entry.UnixFileMode |= entry is DirectoryInfo ? DirMode : FileMode;
                    }
                }
                else
                {
                    // The existing rules are read first, so the one added below is appended and
                    // none are dropped.
                    DirectorySecurity security = rootDir.GetAccessControl();

                    // The group is named by its well-known SID, not by name. ContainerInherit and
                    // ObjectInherit with no propagation flags make the rule apply to the dir, its
                    // subdirs and its files.
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                    // Nothing changes on disk until the list is written back here; children take
                    // the rule through inheritance unless they block it.
                    rootDir.SetAccessControl(security);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                // Only this exception type is translated; the wrapped type is what DelegateExecute
                // passes to the caller's handler.
                throw new UnauthorizedAccessToAppRootDir(exception);
            }
        }
#pragma warning restore CA1416

        /// <summary>
        /// Returns null on every path that does not throw.
        /// </summary>
        private object DelegateExecute(
            App app,
            HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // Checked outside the try, so a null app is neither logged nor wrapped.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                Execute(app);
                return null;
            }
            catch (UnauthorizedAccessToAppRootDir exception)
            {
                // A null handler rethrows; an exception thrown by the handler escapes unchanged
                // past the catch clauses below.
                if (onUnauthorizedAccessToAppRootDir == null) { throw; }
                onUnauthorizedAccessToAppRootDir(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("SetAppRootDirPermissions has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SetAppRootDirPermissions failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("SetAppRootDirPermissions finished with fatal error.", exception);
                // Failures other than denied access, such as a missing dir, reach callers as
                // FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }

        public SetAppRootDirPermissionsDelegate GetDelegate()
        {
            // Binds to this instance, keeping the platform and logging dependencies alive with the
            // delegate.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Consumers resolve SetAppRootDirPermissionsDelegate; each resolution builds a new
            // instance.
            builder.Register(context => new SetAppRootDirPermissions(
                    context.Resolve<GetCurrentPlatformTypeDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Each helper puts the message and optional exception into a LogMessage of one level for
        /// Log.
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
