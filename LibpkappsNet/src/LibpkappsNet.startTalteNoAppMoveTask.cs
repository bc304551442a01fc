/*
 * Starts a background move of an app directory to a new directory and tells a native caller the
 * outcome through UTF-8 strings. Paths are parsed and checked first on the calling thread, and the
 * destination is created and checked. A task state with a new id is then added to the shared
 * _containerAppTasksState, and the move runs on a thread pool thread. Failures before queuing come
 * back as snake_case error codes. Failures during the move are written to the task state, which is
 * marked finished at the end.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using TalteNo.Apps;
using TalteNo.Apps.Updating;
using TalteNo.Core;
using TalteNo.Core.IO;
using Core = TalteNo.Core;
using Path = TalteNo.Core.IO.Path;

public static partial class LibpkappsNet
{
    /// <summary>
    /// Sequential layout makes this match a native struct holding one int, which the caller passes
    /// by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StartTalteNoAppMoveTaskResult
    {
        /// <summary>
        /// Written only when the call returns null; it is the id of the task state added to
        /// AppMoveTasks.
        /// </summary>
        public int talteNoAppMoveTaskId;
    }

    /// <summary>
    /// Returns null on success, otherwise one of the error code strings from the catch blocks
    /// below.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? startTalteNoAppMoveTask(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppNewDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppNewOverrideMetaDataFileName,
        ref StartTalteNoAppMoveTaskResult result
    )
    {
        // On success this context is not disposed here, because the queued worker still uses it
        // and disposes it in its finally block.
        _LibpkappsNetContext ctx = new("talteNoAppMoveTask");

        try
        {
            #region Prepare parameters that need to be used from a different thread

            Path talteNoAppDir = new(talteNoAppDirPath);
            Text? parsedTalteNoAppOverrideMetaDataFileName =
                talteNoAppOverrideMetaDataFileName == null ? null : new(talteNoAppOverrideMetaDataFileName);
            Path talteNoAppNewDir = new(talteNoAppNewDirPath);
            Text? parsedTalteNoAppNewOverrideMetaDataFileName =
                talteNoAppNewOverrideMetaDataFileName == null ? null : new(talteNoAppNewOverrideMetaDataFileName);

            if (parsedTalteNoAppOverrideMetaDataFileName != null)
                throw new NotSupportedException(); // App override meta data file name is not supported

            if (parsedTalteNoAppNewOverrideMetaDataFileName != null)
                throw new NotSupportedException(); // App override meta data file name is not supported

            // Refuses a destination inside the source. For example, old "/a/app" and new
            // "/a/app/x" matches on "/a/app/", and the caller gets
            // "talteno_app_new_dir_is_not_empty".
            if (talteNoAppNewDir.Value.Contains(talteNoAppDir.Value + "/"))
                throw new AppNewRootDirIsNotEmpty();

            #endregion

            App talteNoApp = new(talteNoAppDir, parsedTalteNoAppOverrideMetaDataFileName);

            #region Validate parameters before start a move task

            if (!ctx.ContainerResolve<DoesAppRootDirExistDelegate>()(talteNoApp))
                throw new AppRootDirDoesNotExist();

            // Access failures and a file in the way become exceptions, which the outer catches
            // turn into their error codes.
            ctx.ContainerResolve<CreateDirDelegate>()(talteNoAppNewDir, e =>
            {
                throw new UnauthorizedAccessToAppNewRootDir(e);
            }, e =>
            {
                throw new FileIsConflictingWithAppNewRootDir(e);
            });

            // A destination that already has content is refused, so the move never mixes with
            // existing files.
            if (!ctx.ContainerResolve<IsDirEmptyDelegate>()(talteNoAppNewDir, e =>
                {
                    throw new UnauthorizedAccessToAppNewRootDir(e);
                },
                e =>
                {
                    // Unpredicted error
                    throw new Core.CSharp.UnpredictedException(e);
                }))
            {
                throw new AppNewRootDirIsNotEmpty();
            }

            #endregion


            #region Start move task

            // Each call takes the next value of the shared LastAppTaskId counter as its id.
            AppMoveTaskState appMoveTaskState = new()
            {
                Id = ++_containerAppTasksState.LastAppTaskId, //  Increase last app MOVE task id by one 
                HasFinished = false
            };

            _containerAppTasksState.AppMoveTasks.Add(appMoveTaskState);

            // Exceptions in this worker never reach the outer catches, which have already
            // returned. Instead they are stored as appMoveTaskState.Error.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Failures that have no better mapping are passed on as UnpredictedException
                    // and are caught by one of the handlers below.
                    ctx.ContainerResolve<MoveAppDelegate>()(
                        talteNoApp,
                        talteNoAppNewDir,
                        e =>
                        {
                            throw new Core.CSharp.UnpredictedException(e);
                        },
                        null,
                        null,
                        e =>
                        {
                            throw new Core.CSharp.UnpredictedException(e);
                        },
                        null
                    );
                }
                catch (UnauthorizedAccessToAppRootDir)
                {
                    appMoveTaskState.Error = AppMoveTaskError.UnauthorizedAccessToAppDir;
                }
                catch (UnauthorizedAccessToAppNewRootDir)
                {
                    appMoveTaskState.Error = AppMoveTaskError.UnauthorizedAccessToAppNewDir;
                }
                catch (OutOfAppNewRootDirFreeSpace)
                {
                    appMoveTaskState.Error = AppMoveTaskError.OutOfAppDirFreeSpace;
                }
                catch (OperationCanceledException)
                {
                    appMoveTaskState.Error = AppMoveTaskError.Cancelled;
                }
                catch (Core.CSharp.FunctionFatalError e)
                {
                    appMoveTaskState.Error = AppMoveTaskError.Fatal;

                    // Besides marking the task Fatal, the error is also stored through the
                    // context.
                    ctx.SetContainerFuncFatalError(e);
                }
                catch (Exception exception)
                {
                    appMoveTaskState.Error = AppMoveTaskError.Fatal;

                    ctx.SetContainerFuncFatalError(new Core.CSharp.FunctionFatalError(exception));
                }
                finally
                {
                    // Set after any Error, so a task seen as finished already carries its outcome.
                    // Disposal happens here because the worker is the context's last user.
                    appMoveTaskState.HasFinished = true;
                    ctx.Dispose();
                }
            });

            // Only this success path fills result.
            result = new StartTalteNoAppMoveTaskResult
            {
                talteNoAppMoveTaskId = appMoveTaskState.Id
            };

            return null; // No error
            #endregion
        }
        catch (AppRootDirDoesNotExist)
        {
            // Errors before the task is queued dispose the context here, since no worker will.
            ctx.Dispose();
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            ctx.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (UnauthorizedAccessToAppNewRootDir)
        {
            ctx.Dispose();
            return "unauthorized_access_to_talteno_app_new_dir";
        }
        catch (FileIsConflictingWithAppNewRootDir)
        {
            ctx.Dispose();
            return "file_is_conflicting_with_talteno_app_new_dir";
        }
        catch (AppNewRootDirIsNotEmpty)
        {
            ctx.Dispose();
            return "talteno_app_new_dir_is_not_empty";
        }
        catch (Core.CSharp.FunctionFatalError e)
        {
            // Fatal errors are stored through the context before disposal, and the caller gets
            // only "fatal_error".
            ctx.SetContainerFuncFatalError(e);
            ctx.Dispose();
            return "fatal_error";
        }
        catch (Exception exception)
        {
            ctx.SetContainerFuncFatalError(new Core.CSharp.FunctionFatalError(exception));
            ctx.Dispose();
            return "fatal_error";
        }
    }
}
