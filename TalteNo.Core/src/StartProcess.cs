/*
 * Starts an external program for the current platform and returns its process id without waiting
 * for it, echoing its output and error lines to the console. Execute builds the start settings per
 * platform, adds the caller's environment variables, starts the process and attaches asynchronous
 * readers. DelegateExecute validates the arguments, checking the argument text only when present,
 * and maps failures like the file hasher. NotExistingFile and UnauthorizedAccess go to optional
 * handlers, where a null result gives default(ProcessId), and other errors are logged and then
 * rethrown or wrapped in FunctionFatalError. Registration resolves the platform query and the log
 * delegates and exposes only the delegate.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class StartProcess
    {
        private ProcessId Execute(Path executablePath, Text? executableArgs, ImmutableArray<EnvVarInfo> executableEnvVarsInfo, Path workingDirPath)
        {
            ProcessStartInfo processStartInfo;

            PlatformType platformType = GetCurrentPlatformType.Invoke();

            switch (platformType)
            {
                case PlatformType.Win32:
                case PlatformType.Win64:
                    // Checking first turns a missing executable into NotExistingFile, which the
                    // caller's handler can take, rather than a start failure that would be wrapped
                    // as fatal.
                    if (!new FileInfo(executablePath).Exists)
                    {
                        throw new NotExistingFile(executablePath);
                    }

                    // UseShellExecute must be false for output redirection and for the
                    // EnvironmentVariables added below to apply; missing arguments become an empty
                    // string.
                    processStartInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        Arguments = executableArgs?.Value ?? string.Empty,
                        WorkingDirectory = workingDirPath,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    };
                    break;
                case PlatformType.Osx64:
                    // On macOS the program is started through the open command, with the path
                    // quoted so that spaces survive. -W makes open wait for the application to
                    // exit, and the returned id is that of open. For example, path /Apps/Tool.app
                    // with arguments -v gives -W "/Apps/Tool.app" --args -v. No existence check is
                    // done here, so a missing path shows up as a failure of open.
                    var arguments = string.Format("-W \"{0}\"", executablePath);

                    if (executableArgs.HasValue)
                    {
                        arguments += string.Format(" --args {0}", executableArgs.Value);
                    }

                    processStartInfo = new ProcessStartInfo
                    {
                        FileName = "open",
                        Arguments = arguments,
                        WorkingDirectory = workingDirPath,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    };
                    break;
                case PlatformType.Linux32:
                case PlatformType.Linux64:
                    if (!new FileInfo(executablePath).Exists)
                    {
                        throw new NotExistingFile(executablePath);
                    }

                    processStartInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        Arguments = executableArgs?.Value ?? string.Empty,
                        WorkingDirectory = workingDirPath,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    };
                    break;
                default:
                    // An unrecognized platform value stops the start and names that value in the
                    // error.
                    throw new UnpredictedCondition(string.Format("{0}", platformType));
            }

            // The collection starts out holding this process's environment, and Add throws on a
            // name already present. A variable that is already set here, or that is listed twice,
            // therefore fails the call and ends as a FunctionFatalError.
            foreach (var envVariable in executableEnvVarsInfo)
            {
                processStartInfo.EnvironmentVariables.Add(envVariable.Name, envVariable.Value);
            }

            var process = Process.Start(processStartInfo);

            Assert.IsNotNull(process);
            // The process must still be running at this point; one that has already exited fails
            // this assertion.
            Assert.IsFalse(process.HasExited, "hasExited");

            process.OutputDataReceived +=
                (p, args) =>
                {
                    // Data is null once the stream closes, and blank lines are skipped; error
                    // lines also go to standard output.
                    if (args != null && !string.IsNullOrEmpty(args.Data))
                    {
                        Console.WriteLine(args.Data);
                    }
                };
            process.ErrorDataReceived +=
                (p, args) =>
                {
                    if (args != null && !string.IsNullOrEmpty(args.Data))
                    {
                        Console.WriteLine(args.Data);
                    }
                };

            // Reading starts only after both handlers are attached; with both streams redirected,
            // continuous reading keeps the child from blocking on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return new ProcessId(process.Id);
        }

        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public StartProcess(GetCurrentPlatformTypeDelegate getCurrentPlatformType,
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

        private ProcessId DelegateExecute(Path executablePath, Text? executableArgs, ImmutableArray<EnvVarInfo> executableEnvVarsInfo, Path workingDirPath, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
        {
            Arg.IsValid(executablePath, "executablePath");
            Arg.IsValid(executableArgs, "executableArgs");
            Arg.IsValid(executableEnvVarsInfo, "executableEnvVarsInfo");
            Arg.IsValid(workingDirPath, "workingDirPath");

            ProcessId result;

            try
            {
                result = Execute(executablePath, executableArgs, executableEnvVarsInfo, workingDirPath);
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the original exception is rethrown. An exception from the
                // handler itself escapes unwrapped because it is raised inside this catch block.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                var delegateResult = onUnauthorizedAccess.Invoke(e);
                if (delegateResult == null)
                {
                    return default(ProcessId);
                }
                result = (ProcessId)delegateResult;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                var delegateResult = onNotExistingFile.Invoke(e);
                if (delegateResult == null)
                {
                    return default(ProcessId);
                }
                result = (ProcessId)delegateResult;
            }
            catch (OperationCanceledException)
            {
                LogInfo("StartProcess has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("StartProcess failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("StartProcess finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }

            return result;
        }

        public StartProcessDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new StartProcess(context.Resolve<GetCurrentPlatformTypeDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
