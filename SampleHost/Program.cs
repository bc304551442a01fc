// SampleHost: the short example that does the native launcher's part. It calls initLibpkappsNet,
// then the one LibpkappsNet entry point its command names, polls task states until the task has
// finished and prints every returned error code and result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public static class Program
{
    /// <summary>
    /// Printed as is when there are too few positional arguments. It is also the ArgumentException
    /// message for an unknown command or free-space kind, which Main reports with exit code 3.
    /// </summary>
    private const string Usage = @"usage: SampleHost [options] <command> <args>
options: --logs DIR  --os linux64|macos64|windows64  --client-id ID  --api-url URL  --cache-url URL
         --keys-url URL  --no-init (call without initLibpkappsNet)  --meta NAME (override metadata file name)
         --key LICENSE_KEY  --auth AUTH_KEY  --password PASSWORD  --cancel-after SECONDS
         --overwrite  --allow-not-empty  --args TEXT  --env NAME=VALUE (repeatable)  --new-meta NAME
commands:
  create-dir DIR | dir-exists DIR | set-permissions DIR | needs-repair DIR | installed-version DIR
  last-installed-version DIR | last-task-state DIR | uninstall DIR | move DIR NEW_DIR | start DIR
  free-space install|update|repair DIR SECRET VERSION | estimate DIR SECRET VERSION
  install DIR SECRET VERSION | update DIR SECRET VERSION | repair DIR SECRET VERSION";

    /// <summary>
    /// Main fills this before Run. Each key is an option as typed, including its leading dashes,
    /// and maps to every value it was given, in order, so repeated --env options all survive. Flags
    /// map to an empty list.
    /// </summary>
    private static readonly Dictionary<string, List<string>> Options = new Dictionary<string, List<string>>();

    /// <summary>
    /// These options take no value, so the parser does not consume the argument after them; only
    /// their presence is tested, with ContainsKey.
    /// </summary>
    private static readonly string[] Flags = { "--no-init", "--overwrite", "--allow-not-empty" };

    /// <summary>
    /// A repeated value option counts by its last value, so "--key A --key B" gives "B". An absent
    /// option gives null, which is passed to the library calls as is.
    /// </summary>
    private static string Option(string name) => Options.TryGetValue(name, out var values) ? values.Last() : null;

    public static int Main(string[] args)
    {
        // Arguments not starting with "--" keep their order here: the first is the command and the
        // rest are its arguments.
        var positional = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--"))
            {
                if (!Options.ContainsKey(args[i]))
                {
                    Options[args[i]] = new List<string>();
                }

                if (!Flags.Contains(args[i]))
                {
                    // The pre-increment takes the next argument as the value and skips it in the
                    // loop. So "--meta m.dat install" gives option value "m.dat" and positional
                    // "install".
                    Options[args[i]].Add(args[++i]);
                }
            }
            else
            {
                positional.Add(args[i]);
            }
        }

        // Every command needs at least one argument after its name, so fewer than two positionals
        // cannot form a command.
        if (positional.Count < 2)
        {
            Console.WriteLine(Usage);
            return 2;
        }

        // With --no-init, initLibpkappsNet is skipped and the entry points are called
        // uninitialized.
        if (!Options.ContainsKey("--no-init"))
        {
            // Any --os value other than the two named, or no value at all, selects the 64-bit
            // Linux type.
            var os = Option("--os") switch
            {
                "macos64" => LibpkappsNet.OperatingSystemType.MacOs64Bit,
                "windows64" => LibpkappsNet.OperatingSystemType.Windows64Bit,
                _ => LibpkappsNet.OperatingSystemType.Linux64Bit
            };
            // Missing URL options pass null. The log directory and client id fall back to "logs"
            // and "sample-host".
            LibpkappsNet.initLibpkappsNet(Option("--logs") ?? "logs", os, Option("--client-id") ?? "sample-host",
                Option("--api-url"), Option("--cache-url"), Option("--keys-url"));
            Console.WriteLine("initLibpkappsNet: done");
        }

        try
        {
            // Run returns the error code of the call that decided the outcome, or null on success.
            // So success exits 0 and any returned error code exits 1.
            return Run(positional[0], positional.Skip(1).ToArray()) == null ? 0 : 1;
        }
        catch (Exception e)
        {
            // Exceptions thrown in Run end here with exit code 3, distinct from 2 for usage. They
            // include a missing argument, a non-numeric version, an unknown command and failures
            // from the library itself.
            Console.WriteLine($"{positional[0]}: exception {e.GetType().Name}: {e.Message}");
            return 3;
        }
    }

    /// <summary>
    /// The result text is printed only when there is no error. The error is returned unchanged, so
    /// cases can return it directly or chain it with ??.
    /// </summary>
    private static string Print(string call, string error, string result = null)
    {
        Console.WriteLine($"{call}: error={error ?? "none"}" + (error == null && result != null ? $" result={result}" : ""));
        return error;
    }

    private static string Run(string command, string[] commandArgs)
    {
        // commandArgs[0] is DIR for every command except free-space, which rebinds dir itself.
        // Options that were not given stay null.
        string dir = commandArgs[0], meta = Option("--meta"), key = Option("--key"), auth = Option("--auth"), password = Option("--password");
        switch (command)
        {
            case "create-dir":
                return Print("createTalteNoAppDir", LibpkappsNet.createTalteNoAppDir(dir, meta,
                    Options.ContainsKey("--overwrite"), Options.ContainsKey("--allow-not-empty")));
            case "dir-exists":
            {
                bool result = false;
                // result starts false and is printed only when the call returned no error.
                return Print("getDoesTalteNoAppDirExist", LibpkappsNet.getDoesTalteNoAppDirExist(dir, meta, ref result), result.ToString());
            }
            case "set-permissions":
                return Print("setTalteNoAppRootDirPermissions", LibpkappsNet.setTalteNoAppRootDirPermissions(dir));
            case "needs-repair":
            {
                bool result = false;
                return Print("getDoesTalteNoAppNeedRepair", LibpkappsNet.getDoesTalteNoAppNeedRepair(dir, meta, ref result), result.ToString());
            }
            case "installed-version":
            {
                // hasValueField tells whether a version is set; "none" is printed when it is not.
                var result = new LibpkappsNet.GetTalteNoAppInstalledVersionIdResult();
                return Print("getTalteNoAppInstalledVersionId", LibpkappsNet.getTalteNoAppInstalledVersionId(dir, meta, ref result),
                    result.hasValueField ? result.value.ToString() : "none");
            }
            case "last-installed-version":
            {
                var result = new LibpkappsNet.GetTalteNoAppLastInstalledVersionIdResult();
                return Print("getTalteNoAppLastInstalledVersionId", LibpkappsNet.getTalteNoAppLastInstalledVersionId(dir, meta, ref result),
                    result.hasValueField ? result.value.ToString() : "none");
            }
            case "last-task-state":
            {
                var result = new LibpkappsNet.GetTalteNoAppLastFilesOperationTaskStateResult();
                string error = LibpkappsNet.getTalteNoAppLastFilesOperationTaskState(dir, meta, ref result);
                var v = result.value;
                // Each of the three sub-states is appended only when present, so a value holding
                // none of them prints an empty result. Each present sub-state is formatted by
                // Describe.
                return Print("getTalteNoAppLastFilesOperationTaskState", error, !result.hasValueField ? "none" :
                    (v.hasTalteNoAppLastInstallTaskStateField ? $"install({Describe(v.talteNoAppLastInstallTaskState.hasProgressField, v.talteNoAppLastInstallTaskState.progress, v.talteNoAppLastInstallTaskState.hasErrorField, v.talteNoAppLastInstallTaskState.error)}) " : "") +
                    (v.hasTalteNoAppLastUpdateTaskStateField ? $"update({Describe(v.talteNoAppLastUpdateTaskState.hasProgressField, v.talteNoAppLastUpdateTaskState.progress, v.talteNoAppLastUpdateTaskState.hasErrorField, v.talteNoAppLastUpdateTaskState.error)}) " : "") +
                    (v.hasTalteNoAppLastRepairTaskStateField ? $"repair({Describe(v.talteNoAppLastRepairTaskState.hasProgressField, v.talteNoAppLastRepairTaskState.progress, v.talteNoAppLastRepairTaskState.hasErrorField, v.talteNoAppLastRepairTaskState.error)})" : ""));
            }
            case "free-space":
            {
                // Here the first argument is the task kind, so DIR, SECRET and VERSION shift one
                // place right, as in "free-space update /opt/app S 7".
                string kind = commandArgs[0];
                dir = commandArgs[1];
                string secret = commandArgs[2];
                int version = int.Parse(commandArgs[3]);
                bool result = false;
                // An unknown kind throws before any library call and ends with exit code 3.
                string error = kind switch
                {
                    "install" => LibpkappsNet.getDoesTalteNoAppDirHasFreeSpaceForInstallTask(dir, meta, secret, version, key, auth, password, ref result),
                    "update" => LibpkappsNet.getDoesTalteNoAppDirHasFreeSpaceForUpdateTask(dir, meta, secret, version, key, auth, password, ref result),
                    "repair" => LibpkappsNet.getDoesTalteNoAppDirHasFreeSpaceForRepairTask(dir, meta, secret, version, key, auth, password, ref result),
                    _ => throw new ArgumentException(Usage)
                };
                // The printed name capitalizes the kind's first letter, so "repair" prints the
                // name of the repair free-space call, matching the call made.
                return Print($"getDoesTalteNoAppDirHasFreeSpaceFor{char.ToUpper(kind[0]) + kind.Substring(1)}Task", error, result.ToString());
            }
            case "estimate":
            {
                long result = 0;
                // commandArgs[1] is the secret and commandArgs[2] the version. A non-numeric
                // version throws FormatException before the call.
                return Print("getTalteNoAppUpdateTaskPackagesEstimatedTotalBytesCount", LibpkappsNet.getTalteNoAppUpdateTaskPackagesEstimatedTotalBytesCount(
                    dir, meta, commandArgs[1], int.Parse(commandArgs[2]), key, auth, password, ref result), result.ToString());
            }
            case "install":
            {
                var started = new LibpkappsNet.StartTalteNoAppInstallTaskResult();
                // The task id is printed only when the start call succeeded. On error, the ??
                // below returns that error and Poll is never entered.
                string error = Print("startTalteNoAppInstallTask", LibpkappsNet.startTalteNoAppInstallTask(dir, meta, commandArgs[1], int.Parse(commandArgs[2]), key, auth, password, ref started),
                    started.talteNoAppInstallTaskId.ToString());
                // Each poll reads a fresh state struct for the started task id. The task counts as
                // done only at status Finished, and the cancel delegate lets --cancel-after stop
                // it.
                return error ?? Poll("getTalteNoAppInstallTaskState", () =>
                {
                    var state = new LibpkappsNet.TalteNoAppInstallTaskState();
                    string e = LibpkappsNet.getTalteNoAppInstallTaskState(started.talteNoAppInstallTaskId, ref state);
                    return (e, state.status.ToString(), state.status == LibpkappsNet.TalteNoAppInstallTaskStatus.Finished,
                        Describe(state.hasProgressField, state.progress, state.hasErrorField, state.error));
                }, () => LibpkappsNet.cancelTalteNoAppInstallTask(started.talteNoAppInstallTaskId), "cancelTalteNoAppInstallTask");
            }
            case "update":
            {
                var started = new LibpkappsNet.StartTalteNoAppUpdateTaskResult();
                // Same start-then-poll flow as install, using the update task's id, state and
                // cancel calls.
                string error = Print("startTalteNoAppUpdateTask", LibpkappsNet.startTalteNoAppUpdateTask(dir, meta, commandArgs[1], int.Parse(commandArgs[2]), key, auth, password, ref started),
                    started.talteNoAppUpdateTaskId.ToString());
                return error ?? Poll("getTalteNoAppUpdateTaskState", () =>
                {
                    var state = new LibpkappsNet.TalteNoAppUpdateTaskState();
                    string e = LibpkappsNet.getTalteNoAppUpdateTaskState(started.talteNoAppUpdateTaskId, ref state);
                    return (e, state.status.ToString(), state.status == LibpkappsNet.TalteNoAppUpdateTaskStatus.Finished,
                        Describe(state.hasProgressField, state.progress, state.hasErrorField, state.error));
                }, () => LibpkappsNet.cancelTalteNoAppUpdateTask(started.talteNoAppUpdateTaskId), "cancelTalteNoAppUpdateTask");
            }
            case "repair":
            {
                var started = new LibpkappsNet.StartTalteNoAppRepairTaskResult();
                // Same start-then-poll flow as install, using the repair task's id, state and
                // cancel calls.
                string error = Print("startTalteNoAppRepairTask", LibpkappsNet.startTalteNoAppRepairTask(dir, meta, commandArgs[1], int.Parse(commandArgs[2]), key, auth, password, ref started),
                    started.talteNoAppRepairTaskId.ToString());
                return error ?? Poll("getTalteNoAppRepairTaskState", () =>
                {
                    var state = new LibpkappsNet.TalteNoAppRepairTaskState();
                    string e = LibpkappsNet.getTalteNoAppRepairTaskState(started.talteNoAppRepairTaskId, ref state);
                    return (e, state.status.ToString(), state.status == LibpkappsNet.TalteNoAppRepairTaskStatus.Finished,
                        Describe(state.hasProgressField, state.progress, state.hasErrorField, state.error));
                }, () => LibpkappsNet.cancelTalteNoAppRepairTask(started.talteNoAppRepairTaskId), "cancelTalteNoAppRepairTask");
            }
            case "uninstall":
            {
                var started = new LibpkappsNet.StartTalteNoAppUninstallTaskResult();
                // Uninstall and move states carry only a finished flag and an error. Null is
                // passed for cancel, so --cancel-after has no effect on them.
                string error = Print("startTalteNoAppUninstallTask", LibpkappsNet.startTalteNoAppUninstallTask(dir, meta, ref started),
                    started.talteNoAppUninstallTaskId.ToString());
                return error ?? Poll("getTalteNoAppUninstallTaskState", () =>
                {
                    var state = new LibpkappsNet.TalteNoAppUninstallTaskState();
                    string e = LibpkappsNet.getTalteNoAppUninstallTaskState(started.talteNoAppUninstallTaskId, ref state);
                    // The "error=" prefix is what Poll looks for when turning a finished task's
                    // error into "task_error".
                    return (e, state.hasFinished ? "Finished" : "Processing", state.hasFinished, state.hasErrorField ? "error=" + state.error : "");
                }, null, null);
            }
            case "move":
            {
                var started = new LibpkappsNet.StartTalteNoAppMoveTaskResult();
                // commandArgs[1] is the new directory. --new-meta may be absent, and then it is
                // passed as null.
                string error = Print("startTalteNoAppMoveTask", LibpkappsNet.startTalteNoAppMoveTask(dir, meta, commandArgs[1], Option("--new-meta"), ref started),
                    started.talteNoAppMoveTaskId.ToString());
                return error ?? Poll("getTalteNoAppMoveTaskState", () =>
                {
                    var state = new LibpkappsNet.TalteNoAppMoveTaskState();
                    string e = LibpkappsNet.getTalteNoAppMoveTaskState(started.talteNoAppMoveTaskId, ref state);
                    return (e, state.hasFinished ? "Finished" : "Processing", state.hasFinished, state.hasErrorField ? "error=" + state.error : "");
                }, null, null);
            }
            case "start":
            {
                var result = new LibpkappsNet.StartTalteNoAppResult();
                // Each --env NAME=VALUE is split at its first '=', so "A=x=y" gives name "A" and
                // value "x=y". Name and value are joined with the field separator, and the pairs
                // with the array separator. With no --env the string is empty.
                string envVars = string.Join("=TALTENO_APP_PROCESS_ENV_VARS_INFO_ARRAY_SEPARATOR=",
                    (Options.TryGetValue("--env", out var env) ? env : new List<string>()).Select(x =>
                        x.Substring(0, x.IndexOf('=')) + "=TALTENO_APP_PROCESS_ENV_VAR_INFO_FIELD_SEPARATOR=" + x.Substring(x.IndexOf('=') + 1)));
                // --args is passed as one string, or null when absent.
                return Print("startTalteNoApp", LibpkappsNet.startTalteNoApp(dir, meta, Option("--args"), envVars, ref result),
                    "process id " + result.talteNoAppProcessId);
            }
            default:
                throw new ArgumentException(Usage);
        }
    }

    /// <summary>
    /// This is generic over the error type because each task state has its own error type, which is
    /// only formatted into text here. For example, 50 of 200 package bytes and 0 of 100 file bytes
    /// with no error print "packages 50/200 B, files 0/100 B".
    /// </summary>
    private static string Describe<TError>(bool hasProgress, LibpkappsNet.TalteNoAppFilesOperationTaskProgress progress, bool hasError, TError error)
    {
        return (hasProgress ? $"packages {progress.packagesProcessedBytesCount}/{progress.packagesTotalBytesCount} B, files {progress.filesProcessedBytesCount}/{progress.filesTotalBytesCount} B" : "no progress")
               + (hasError ? " error=" + error : "");
    }

    /// <summary>
    /// Polls a task's state every 100 ms, printing each change, until it has finished; cancels
    /// it once after --cancel-after seconds when asked.
    /// </summary>
    private static string Poll(string call, Func<(string error, string status, bool finished, string details)> getState, Func<string> cancel, string cancelCall)
    {
        // The deadline is taken once from the local clock when polling starts. A non-numeric value
        // throws FormatException.
        string cancelAfter = Option("--cancel-after");
        DateTime? cancelAt = cancelAfter == null ? (DateTime?) null : DateTime.Now.AddSeconds(double.Parse(cancelAfter));
        string last = null;
        while (true)
        {
            var state = getState();
            string line = $"{call}: error={state.error ?? "none"} status={state.status} {state.details}";
            // A state that stays the same over many polls is printed only once.
            if (line != last)
            {
                Console.WriteLine(line);
                last = line;
            }

            // An error from the state call itself ends polling at once, even if the task has not
            // finished.
            if (state.error != null || state.finished)
            {
                // A call error wins. Otherwise a finished task whose details contain "error="
                // yields "task_error", so Main exits 1, and a clean finish yields null.
                return state.error ?? (state.details.Contains("error=") ? "task_error" : null);
            }

            // Cancelling does not end the loop; polling continues until the task reports that it
            // has finished.
            if (cancel != null && cancelAt.HasValue && DateTime.Now >= cancelAt.Value)
            {
                Print(cancelCall, cancel());
                // Clearing the deadline makes the cancel call happen only once. Its error is
                // printed but not returned.
                cancelAt = null;
            }

            Thread.Sleep(100);
        }
    }
}
