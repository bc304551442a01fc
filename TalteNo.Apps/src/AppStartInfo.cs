/*
 * Holds an executable path and optional arguments as an immutable pair that is checked when built.
 * Each argument must first pass its own validity check, then the pair goes through Validate, and
 * only then does IsValid become true. The Modify methods rebuild the value through the
 * constructor, so every changed copy is checked again.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppStartInfo : IValidatedStruct
    {
        public static string Validate(
            AppPath executablePath,
            Text? executableArgs)
        {
            // No rule covers the pair as a whole, so construction can fail only through the
            // per-argument checks.
            return null;
        }

        public AppPath ExecutablePath { get; }
        public Text? ExecutableArgs { get; }
        public bool IsValid { get; }

        public AppStartInfo(
            AppPath executablePath,
            Text? executableArgs)
        {
            Arg.IsValid(executablePath, nameof(executablePath));
            Arg.IsValid(executableArgs, nameof(executableArgs));

            string e = Validate(executablePath, executableArgs);

            if (e != null)
            {
                throw new ValidationFailed(e);
            }

            ExecutablePath = executablePath;
            ExecutableArgs = executableArgs;

            // Set last, so a default AppStartInfo, which never runs this constructor, reports
            // IsValid as false.
            IsValid = true;
        }

        public AppStartInfo ModifyExecutablePath(AppPath newExecutablePath)
        {
            return new AppStartInfo(
                newExecutablePath,
                ExecutableArgs);
        }

        public AppStartInfo ModifyExecutableArgs(Text? newExecutableArgs)
        {
            return new AppStartInfo(
                ExecutablePath,
                newExecutableArgs);
        }

        public override string ToString()
        {
            return "{" +
                $"\"{nameof(ExecutablePath)}\" = {ExecutablePath}, " +
                $"\"{nameof(ExecutableArgs)}\" = {ExecutableArgs}" +
                "}";
        }
    }
}
