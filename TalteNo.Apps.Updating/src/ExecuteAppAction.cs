/*
 * Runs one remote app action. While the action's condition holds, it creates a temporary
 * directory, runs the action's steps in order against that directory, and disposes the directory
 * after the pass. Without a condition loop configuration the steps run at most once. With one, the
 * condition is checked again after each pass, and before every further pass a native Retry/Cancel
 * message box asks the user; choosing Cancel aborts the action as a cancellation. The public
 * delegate validates the arguments, lets an optional handler absorb UnauthorizedAccess, and logs
 * other failures and wraps them in FunctionFatalError.
 */
using System;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using Autofac;
using System.Runtime.InteropServices;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// The delegate for the ExecuteAppAction.
    /// </summary>
    public class ExecuteAppAction
    {
        private void Execute(App app, AppRemoteActionInfo appActionInfo)
        {
            // retry stays false on the first pass, so the dialog never appears before the steps
            // have run once.
            bool retry = false;
            // The condition is evaluated before every pass, including the first, so a false
            // condition means no step runs and no temp dir is requested. Trace with a loop config:
            // the condition is true, so pass 1 runs the steps; it is still true, so the dialog
            // appears; Retry starts pass 2, and Cancel throws.
            while (EvaluateAppActionCondition(app, appActionInfo.Condition, null))
            {
                if (retry)
                {
                    if (appActionInfo.ConditionLoopConfig.HasValue)
                    {
                        if (MessageBox.Show
                                ((string) appActionInfo.ConditionLoopConfig.Value.RetryDialogMessage,
                                (string) appActionInfo.ConditionLoopConfig.Value.RetryDialogTitle,
                                MessageBoxButtons.RetryCancel,
                                MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button1) == MessageBoxResult.Cancel)
                        {
                            // OperationCanceledException is logged by DelegateExecute at info
                            // level and rethrown as it is, not wrapped in FunctionFatalError.
                            throw new OperationCanceledException();
                        }
                    }
                }

                // Each pass gets its own temp dir, which is disposed when the using block ends,
                // even if a step throws. All steps of a pass share that path, so a later step can
                // use files an earlier step of the same pass wrote there.
                using (var tempDir = GetTempDir(null))
                {
                    var appActionTempDirPath = tempDir.Path;

                    foreach (var appActionStep in appActionInfo.Steps)
                    {
                        // Steps run one after another. An exception from any step stops the rest
                        // of the pass and the whole loop.
                        ExecuteAppActionStep(app, appActionTempDirPath, appActionStep, null);
                    }
                }

                retry = true;

                // Without a loop config the loop ends after this single pass, whatever the
                // condition now says.
                if (!appActionInfo.ConditionLoopConfig.HasValue)
                {
                    break;
                }
            }
        }

        public EvaluateAppActionConditionDelegate EvaluateAppActionCondition { get; }

        public GetTempDirDelegate GetTempDir { get; }

        public ExecuteAppActionStepDelegate ExecuteAppActionStep { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public ExecuteAppAction(EvaluateAppActionConditionDelegate evaluateAppActionCondition, GetTempDirDelegate getTempDir, ExecuteAppActionStepDelegate executeAppActionStep, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(evaluateAppActionCondition);
            Assert.IsNotNull(getTempDir);
            Assert.IsNotNull(executeAppActionStep);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            EvaluateAppActionCondition = evaluateAppActionCondition;
            GetTempDir = getTempDir;
            ExecuteAppActionStep = executeAppActionStep;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Every completed path returns null, so the object result carries no information. When
        /// onUnauthorizedAccess is given, it receives the UnauthorizedAccess and the action counts
        /// as handled, with nothing logged. Without a handler the exception is rethrown from its
        /// own catch clause, which the later catch clauses of the same try do not see, so it
        /// reaches the caller unlogged and unwrapped.
        /// </summary>
        private object DelegateExecute(App app, AppRemoteActionInfo appActionInfo, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appActionInfo, nameof(appActionInfo));

            try
            {
                Execute(app, appActionInfo);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(ExecuteAppAction)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(ExecuteAppAction)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError($"{nameof(ExecuteAppAction)} finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

        }

        public ExecuteAppActionDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // This resolves the condition evaluator, the temp dir provider and the step executor
            // delegates, so all three must be registered in the same container.
            builder.Register(context => new ExecuteAppAction
                (context.Resolve<EvaluateAppActionConditionDelegate>(),
                    context.Resolve<GetTempDirDelegate>(),
                    context.Resolve<ExecuteAppActionStepDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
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

        /// <summary>
        /// A minimal wrapper over user32's MessageBox through P/Invoke. Every overload passes
        /// IntPtr.Zero as owner, so the box has no owner window. Each overload builds the style
        /// argument by OR-ing the chosen button, icon, default button and modality flags, and casts
        /// the native int result straight to MessageBoxResult.
        /// </summary>
        private static class MessageBox
        {
            /// <summary>
            /// CharSet.Unicode marshals both strings as UTF-16, and SetLastError keeps the native
            /// error code for Marshal.GetLastWin32Error after a failed call.
            /// </summary>
            [DllImport("user32", EntryPoint = "MessageBox",
                CharSet = CharSet.Unicode,
                SetLastError = true)]
            private static extern int user32_MessageBox
                (IntPtr hWnd, string lpText, string lpCaption, uint uType);

            public static MessageBoxResult Show(string text)
            {
                return (MessageBoxResult) user32_MessageBox(IntPtr.Zero, text, "\0", 0);
            }

            public static MessageBoxResult Show(string text, string caption)
            {
                return (MessageBoxResult) user32_MessageBox(IntPtr.Zero, text, caption, 0);
            }

            public static MessageBoxResult Show
                (string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.Ok)
            {
                return (MessageBoxResult) user32_MessageBox(IntPtr.Zero, text, caption, (uint) buttons);
            }

            public static MessageBoxResult Show
                (string text, string caption, MessageBoxButtons buttons,
                    MessageBoxIcon icon)
            {
                return (MessageBoxResult) user32_MessageBox(IntPtr.Zero, text, caption,
                    (uint) buttons | (uint) icon);
            }

            public static MessageBoxResult Show
                (string text, string caption,
                    MessageBoxButtons buttons, MessageBoxIcon icon,
                    MessageBoxDefaultButton button)
            {
                // The retry dialog uses this overload: RetryCancel | Warning | Button1, which
                // makes the first button, Retry, the default choice.
                return (MessageBoxResult) user32_MessageBox(IntPtr.Zero, text, caption,
                    (uint) buttons | (uint) icon | (uint) button);
            }

            public static MessageBoxResult Show
                (string text, string caption,
                    MessageBoxButtons buttons, MessageBoxIcon icon,
                    MessageBoxDefaultButton button, MessageBoxModal modal)
            {
                return (MessageBoxResult) user32_MessageBox(IntPtr.Zero, text, caption,
                    (uint) buttons | (uint) icon | (uint) button | (uint) modal);
            }

        }

        /// <summary>
        /// The button sets are small values in the low bits and are meant to be used one at a time.
        /// Help is a separate higher bit that can be OR-ed on top. This enum is int-based, unlike
        /// the others, and Show casts each value to uint before combining.
        /// </summary>
        private enum MessageBoxButtons : int
        {
            AbortRetryIgnore = 0x00000002,
            CancelTryContinue = 0x00000006,
            Help = 0x00004000,
            Ok = 0x00000000,
            OkCancel = 0x00000001,
            RetryCancel = 0x00000005,
            YesNo = 0x00000004,
            YesNoCancel = 0x00000003
        }

        /// <summary>
        /// The default-button, icon and modality values sit in bit ranges apart from the button
        /// sets and from each other, which is what lets Show combine one of each with a bitwise OR.
        /// </summary>
        private enum MessageBoxDefaultButton : uint
        {
            Button1 = 0x00000000,
            Button2 = 0x00000100,
            Button3 = 0x00000200,
            Button4 = 0x00000300
        }

        private enum MessageBoxIcon : uint
        {
            Warning = 0x00000030,
            Information = 0x00000040,
            Question = 0x00000020,
            Error = 0x00000010,
        }

        private enum MessageBoxModal : uint
        {
            Application = 0x00000000,
            System = 0x00001000,
            Task = 0x00002000
        }

        /// <summary>
        /// Codes the native call returns for the button the user pressed. ExecuteAppAction compares
        /// only against Cancel; any other result, including Retry, starts another pass.
        /// </summary>
        private enum MessageBoxResult : int
        {
            Abort = 3,
            Cancel = 2,
            Continue = 11,
            Ignore = 5,
            No = 7,
            Ok = 1,
            TryAgain = 10,
            Yes = 6
        }
    }

}
