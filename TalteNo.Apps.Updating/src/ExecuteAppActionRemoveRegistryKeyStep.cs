/*
 * Runs one "remove registry key" step of an app action. It maps the step's base-key name to a
 * Registry root, walks down the path elements except the last by opening each one writable, and
 * then deletes the last element with its whole subtree. An unknown base name, an empty path or a
 * missing intermediate key makes the step end quietly with nothing removed. DelegateExecute wraps
 * this with argument checks and logging and turns unexpected exceptions into FunctionFatalError.
 * The class is published to Autofac only through its delegate.
 */
using Autofac;
using Microsoft.Win32;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Apps.Updating
{
    public class ExecuteAppActionRemoveRegistryKeyStep
    {
        private void Execute(
            App app,
            Path appActionTempDirPath,
            AppRemoteActionRemoveRegistryKeyStepInfo appActionRemoveRegistryKeyStepInfo)
        {
            RegistryKey baseRegistryKey = null;

            // Base names must match these six exact, case-sensitive strings. For example,
            // "HKEY_CURRENT_USER" maps to Registry.CurrentUser, but "HKCU" or "hkey_current_user"
            // leave the base key null.
            if ((string) appActionRemoveRegistryKeyStepInfo.RegistryKeyBaseName == "HKEY_CLASSES_ROOT")
            {
                baseRegistryKey = Registry.ClassesRoot;
            }
            else if ((string) appActionRemoveRegistryKeyStepInfo.RegistryKeyBaseName == "HKEY_CURRENT_CONFIG")
            {
                baseRegistryKey = Registry.CurrentConfig;
            }
            else if ((string) appActionRemoveRegistryKeyStepInfo.RegistryKeyBaseName == "HKEY_CURRENT_USER")
            {
                baseRegistryKey = Registry.CurrentUser;
            }
            else if ((string) appActionRemoveRegistryKeyStepInfo.RegistryKeyBaseName == "HKEY_LOCAL_MACHINE")
            {
                baseRegistryKey = Registry.LocalMachine;
            }
            else if ((string) appActionRemoveRegistryKeyStepInfo.RegistryKeyBaseName == "HKEY_PERFORMANCE_DATA")
            {
                baseRegistryKey = Registry.PerformanceData;
            }
            else if ((string) appActionRemoveRegistryKeyStepInfo.RegistryKeyBaseName == "HKEY_USERS")
            {
                baseRegistryKey = Registry.Users;
            }

            // An unrecognised base name ends the step without error, so the caller gets the same
            // null result as after a successful removal.
            if (baseRegistryKey == null)
            {
                return;
            }

            // With no path elements there is no key name to delete, so nothing happens.
            if (appActionRemoveRegistryKeyStepInfo.RegistryKeyPathElements.Length == 0)
            {
                return;
            }

            // The last element is the key to delete; all earlier elements only lead to its parent.
            Text registryKeyName = appActionRemoveRegistryKeyStepInfo.RegistryKeyPathElements[appActionRemoveRegistryKeyStepInfo.RegistryKeyPathElements.Length - 1];
            RegistryKey currentRegistryKey = baseRegistryKey;

            // Walks down to the parent. For elements ["Software","Vendor","Tool"] under
            // HKEY_CURRENT_USER, it opens Software, then Vendor, and then deletes Tool from
            // Vendor.
            for (int i = 0; i < appActionRemoveRegistryKeyStepInfo.RegistryKeyPathElements.Length - 1; ++i)
            {
                // Each key is opened writable, because the final DeleteSubKeyTree is called on the
                // last key opened here.
                currentRegistryKey = currentRegistryKey.OpenSubKey((string) appActionRemoveRegistryKeyStepInfo.RegistryKeyPathElements[i], true);

                // A missing intermediate key means the target cannot exist, so the step ends
                // without error.
                if (currentRegistryKey == null)
                {
                    return;
                }
            }

            // Passing false tells DeleteSubKeyTree not to throw when the named subkey is absent,
            // so a key that is already gone counts as success. Other failures, such as lacking
            // access, propagate to DelegateExecute.
            currentRegistryKey.DeleteSubKeyTree((string) registryKeyName, false);
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public ExecuteAppActionRemoveRegistryKeyStep(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Entry point behind the public delegate. The app and temp dir are validated here but are
        /// not used by Execute.
        /// </summary>
        private object DelegateExecute(
            App app,
            Path appActionTempDirPath,
            AppRemoteActionRemoveRegistryKeyStepInfo appActionRemoveRegistryKeyStepInfo)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionTempDirPath, nameof(appActionTempDirPath));
            Arg.IsValid(appActionRemoveRegistryKeyStepInfo, nameof(appActionRemoveRegistryKeyStepInfo));

            try
            {
                Execute(app, appActionTempDirPath, appActionRemoveRegistryKeyStepInfo);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("ExecuteAppActionRemoveRegistryKeyStep has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("ExecuteAppActionRemoveRegistryKeyStep failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("ExecuteAppActionRemoveRegistryKeyStep finished with fatal error.", exception);
                // Any unexpected failure, such as a registry access or security exception, is
                // logged with details and rethrown as FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }

        public ExecuteAppActionRemoveRegistryKeyStepDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolve of ExecuteAppActionRemoveRegistryKeyStepDelegate builds a new instance from
        /// the container's log delegates and returns its bound DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register((context) => new ExecuteAppActionRemoveRegistryKeyStep(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// These helpers forward messages at a fixed severity to the injected Log delegate.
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
