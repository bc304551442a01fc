/*
 * Moves a directory tree by copying it to the new path and then deleting the source, not by a
 * single rename. Before copying starts, Execute checks that the source exists, that the target is
 * not a file, and that any existing target directory is empty. It then runs a recursive
 * copy-and-delete and repeats the whole pass after an IOException. The existence checks and the
 * target deletion go through injected delegates. DelegateExecute routes the domain exceptions to
 * optional caller handlers and wraps any other failure in FunctionFatalError.
 */
using System;
using System.IO;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class MoveDir
    {
        /// <summary>
        /// Total tries including the first, which allows at most nine one-second waits.
        /// </summary>
        private const int MaxAttempts = 10;

        void Execute(Path path, Path newPath)
        {
            // Copies the files of one level with overwrite on, recurses into each subdirectory,
            // then deletes the source level with whatever remains. Children are therefore removed
            // before their parent.
            void MoveDirInternal(string source, string target)
            {
                var sourceDirInfo = new DirectoryInfo(source);
                var targetDirInfo = new DirectoryInfo(target);

                if (!targetDirInfo.Exists)
                {
                    targetDirInfo.Create();
                }

                foreach (FileInfo file in sourceDirInfo.GetFiles())
                {
                    // Overwrite is on so a retried pass can copy over files that an interrupted
                    // pass already put in the target.
                    file.CopyTo(System.IO.Path.Combine(target, file.Name), true);
                }

                foreach (DirectoryInfo directory in sourceDirInfo.GetDirectories())
                {
                    DirectoryInfo newTargetDirInfo = targetDirInfo.CreateSubdirectory(directory.Name);
                    MoveDirInternal(directory.FullName, newTargetDirInfo.FullName);
                }

                // Runs only after every file and subdirectory of this level has been copied, so an
                // exception earlier leaves this source level in place for the next attempt.
                sourceDirInfo.Delete(true);
            }

            bool retry = true;
            bool copyStarted = false;
            int attempts = 0;

            // Retries on IOException up to MaxAttempts times, waiting one second between attempts;
            // the target directory checks run again only until copying has begun.
            do
            {
                try
                {
                    if (!DoesDirExist(path))
                    {
                        throw new NotExistingDir(path);
                    }

                    if (DoesFileExist(newPath))
                    {
                        throw new ConflictingFile(newPath);
                    }

                    // Skipped once copyStarted is set. After a failed pass the target holds
                    // partial content, and on the retry the emptiness check would otherwise raise
                    // NotEmptyDir.
                    if (!copyStarted && DoesDirExist(newPath))
                    {
                        // The lambda for the missing-directory case throws UnpredictedException,
                        // because DoesDirExist has just reported the directory present.
                        if (!IsDirEmpty(newPath, null, notExistingDir =>
                        {
                            throw new UnpredictedException(notExistingDir);
                        }))
                        {
                            throw new NotEmptyDir(newPath);
                        }

                        // An existing empty target is deleted here and recreated by
                        // MoveDirInternal. The two lambdas turn a vanished or non-empty directory
                        // into UnpredictedException.
                        DeleteDir(newPath, null, notExistingDir =>
                        {
                            throw new UnpredictedException(notExistingDir);
                        }, notEmptyDir =>
                        {
                            throw new UnpredictedException(notEmptyDir);
                        });
                    }

                    // Set before copying, so even a pass that fails on its first file counts as
                    // started.
                    copyStarted = true;
                    MoveDirInternal(path, newPath);

                    retry = false;
                }
                catch (UnauthorizedAccessException exception)
                {
                    // UnauthorizedAccessException is not an IOException, so access errors are
                    // never retried; they are translated for DelegateExecute's
                    // onUnauthorizedAccess.
                    throw new UnauthorizedAccess(exception);
                }
                catch (IOException exception) when (++attempts < MaxAttempts)
                {
                    // The filter increments attempts before comparing. The first through ninth
                    // IOException are logged and retried; the tenth fails the filter and
                    // propagates, ending up wrapped in FunctionFatalError by DelegateExecute.
                    LogWarning("Retrying in 1 second...", exception);

                    // Blocks the calling thread for one second, and nothing here can interrupt the
                    // wait.
                    Thread.Sleep(1000);
                }
            } while (retry);
        }

        public DoesFileExistDelegate DoesFileExist { get; }
        public DoesDirExistDelegate DoesDirExist { get; }
        public IsDirEmptyDelegate IsDirEmpty { get; }
        public DeleteDirDelegate DeleteDir { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public MoveDir(DoesFileExistDelegate doesFileExist, DoesDirExistDelegate doesDirExist, IsDirEmptyDelegate isDirEmpty, DeleteDirDelegate deleteDir, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(doesDirExist);
            Assert.IsNotNull(isDirEmpty);
            Assert.IsNotNull(deleteDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesFileExist = doesFileExist;
            DoesDirExist = doesDirExist;
            IsDirEmpty = isDirEmpty;
            DeleteDir = deleteDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        object DelegateExecute(Path path, Path newPath, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingDir> onNotExistingDir, HandleExceptionDelegate<ConflictingFile> onConflictingFile, HandleExceptionDelegate<NotEmptyDir> onNotEmptyDir)
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(newPath, nameof(newPath));

            try
            {
                Execute(path, newPath);
                // Every path through this method that returns gives null; any value a handler
                // returns is ignored.
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(exception);

                return null;
            }
            catch (NotExistingDir exception)
            {
                if (onNotExistingDir == null)
                {
                    throw;
                }

                onNotExistingDir(exception);

                return null;
            }
            catch (ConflictingFile exception)
            {
                if (onConflictingFile == null)
                {
                    throw;
                }

                onConflictingFile(exception);

                return null;
            }
            catch (NotEmptyDir exception)
            {
                if (onNotEmptyDir == null)
                {
                    throw;
                }

                onNotEmptyDir(exception);

                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(MoveDir)} has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(MoveDir)} failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(MoveDir)} finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public MoveDirDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                    new MoveDir(context.Resolve<DoesFileExistDelegate>(),
                        context.Resolve<DoesDirExistDelegate>(), context.Resolve<IsDirEmptyDelegate>(), context.Resolve<DeleteDirDelegate>(),
                        context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                        .GetDelegate()
            );
        }


        void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
