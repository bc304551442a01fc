/*
 * Evaluates an app action's condition tree to true or false. And and Or nodes combine child
 * conditions. Leaf conditions either test that a file path, built from a template for the app, is
 * absent, or read a Windows registry value and test its presence, absence, or numeric value
 * against a threshold. DelegateExecute checks the arguments and runs the recursive Execute,
 * handing UnauthorizedAccess to an optional handler and wrapping other unexpected exceptions in
 * FunctionFatalError. GetDelegate and RegisterInContainer expose it as
 * EvaluateAppActionConditionDelegate.
 */
using System.Linq;
using Autofac;
using Microsoft.Win32;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

using Path = TalteNo.Core.IO.Path;
using System;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// The injected path-template and file-existence delegates serve the FileDoesNotExist leaf;
    /// registry leaves read the Windows registry directly.
    /// </summary>
    public class EvaluateAppActionCondition
    {
        public EvaluateAppActionFilePathTemplateDelegate EvaluateAppActionFilePathTemplate { get; }

        public TalteNo.Core.IO.DoesFileExistDelegate DoesFileExist { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public EvaluateAppActionCondition(
            EvaluateAppActionFilePathTemplateDelegate evaluateAppActionFilePathTemplate,
            DoesFileExistDelegate doesFileExist,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(evaluateAppActionFilePathTemplate);
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(log);
            Assert.IsNotNull<BeginLogRegionDelegate>(beginLogRegion);
            Assert.IsNotNull<EndLogRegionDelegate>(endLogRegion);

            EvaluateAppActionFilePathTemplate = evaluateAppActionFilePathTemplate;
            DoesFileExist = doesFileExist;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Members are tested in a fixed order and the first non-null one decides the result, so
        /// other set members are ignored. Example: a node with both And and FileDoesNotExist is
        /// judged by And alone. Nested conditions recurse here directly, so the argument checks and
        /// exception handling in DelegateExecute apply only at the root.
        /// </summary>
        bool Execute(
            App app,
            AppRemoteActionConditionInfo appActionConditionInfo)
        {
            if (appActionConditionInfo.And != null)
            {
                // All stops at the first false child; an empty And list yields true.
                return appActionConditionInfo.And.Value.Conditions
                    .All(condition => Execute(app, condition));
            }

            if (appActionConditionInfo.Or != null)
            {
                // Returns at the first true child, so later children are not evaluated; an empty
                // Or list yields false.
                foreach (var condition in appActionConditionInfo.Or.Value.Conditions)
                {
                    if (Execute(app, condition))
                    {
                        return true;
                    }
                }
                return false;
            }

            if (appActionConditionInfo.FileDoesNotExist != null)
            {
                var fileDoesNotExist = appActionConditionInfo.FileDoesNotExist.Value;
                // The template is resolved for this app before the existence test.
                Path filePath = EvaluateAppActionFilePathTemplate.Invoke(app, fileDoesNotExist.FilePathTemplate);
                return !DoesFileExist(filePath, null);
            }

            if (appActionConditionInfo.RegistryKeyValueExists != null)
            {
                var registryKeyValueExists = appActionConditionInfo.RegistryKeyValueExists.Value;
                // Registry.GetValue returns null both when the key is missing and when the value
                // name is absent, because null is the default given here.
                var value = Registry.GetValue((string)registryKeyValueExists.RegistryKeyPath,
                    (string)registryKeyValueExists.RegistryKeyValueName,
                    null);
                return value != null;
            }

            if (appActionConditionInfo.RegistryKeyValueDoesNotExist != null)
            {
                var registryKeyValueDoesNotExist = appActionConditionInfo.RegistryKeyValueDoesNotExist.Value;
                var value = Registry.GetValue((string)registryKeyValueDoesNotExist.RegistryKeyPath,
                    (string)registryKeyValueDoesNotExist.RegistryKeyValueName,
                    null);
                return value == null;
            }

            if (appActionConditionInfo.RegistryKeyValueDataIsGreaterThan != null)
            {
                var registryKeyValueDataIsGreaterThan = appActionConditionInfo.RegistryKeyValueDataIsGreaterThan.Value;
                var value = Registry.GetValue((string)registryKeyValueDataIsGreaterThan.RegistryKeyPath,
                    (string)registryKeyValueDataIsGreaterThan.RegistryKeyValueName,
                    null);
                // Convert.ToInt64 turns null into 0, so a missing value compares as 0: with a
                // threshold of -1 it counts as greater. A non-numeric string throws
                // FormatException, which DelegateExecute wraps as a fatal error.
                return Convert.ToInt64(value) > registryKeyValueDataIsGreaterThan.RegistryKeyValueDataAsNumber;
            }

            if (appActionConditionInfo.RegistryKeyValueDataIsLessThan != null)
            {
                var registryKeyValueDataIsLessThan = appActionConditionInfo.RegistryKeyValueDataIsLessThan.Value;
                var value = Registry.GetValue((string)registryKeyValueDataIsLessThan.RegistryKeyPath,
                    (string)registryKeyValueDataIsLessThan.RegistryKeyValueName,
                    null);
                // The conversion rules above apply, so a missing value reads as 0 and is less than
                // any positive threshold.
                return Convert.ToInt64(value) < registryKeyValueDataIsLessThan.RegistryKeyValueDataAsNumber;
            }

            // Reached when no known member is set; DelegateExecute wraps this in
            // FunctionFatalError.
            throw new NotSupportedException("Unsupported app action condition.");
        }

        /// <summary>
        /// When onUnauthorizedAccess is null, UnauthorizedAccess rethrows unchanged. Otherwise the
        /// handler's null result becomes false, and any other result is cast to bool.
        /// </summary>
        bool DelegateExecute(
            App app,
            AppRemoteActionConditionInfo appActionConditionInfo,
            HandleExceptionAndReturnDelegate<TalteNo.Core.IO.UnauthorizedAccess> onUnauthorizedAccess)
        {
            // These checks run outside the try, so their failures are neither logged nor wrapped.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionConditionInfo, nameof(appActionConditionInfo));

            try
            {
                return Execute(
                    app,
                    appActionConditionInfo);
            }
            catch (TalteNo.Core.IO.UnauthorizedAccess ex)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    var handlerResult = onUnauthorizedAccess.Invoke(ex);

                    if (handlerResult == null)
                    {
                        return false;
                    }
                    else
                    {
                        return (bool)handlerResult;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("EvaluateAppActionCondition has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("EvaluateAppActionCondition failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including registry and conversion errors, is logged and
                // wrapped in FunctionFatalError.
                LogError("EvaluateAppActionCondition finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        public EvaluateAppActionConditionDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolution of the delegate type builds a new instance and returns its bound
        /// DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register<EvaluateAppActionConditionDelegate>(context =>
            {
                return new EvaluateAppActionCondition(
                    context.Resolve<EvaluateAppActionFilePathTemplateDelegate>(),
                    context.Resolve<TalteNo.Core.IO.DoesFileExistDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate();
            });
        }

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
