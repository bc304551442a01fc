/*
 * Immutable snapshot of an app's last install, update and repair task states, each of which may be
 * null. The constructor checks each part with Arg.IsValid, then runs Validate. Only after both
 * does it assign the properties and set IsValid, so a default instance keeps IsValid false. The
 * Modify methods never change the instance. Each builds a new value through the same constructor,
 * so every change is checked again.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppLastFilesOperationTaskState : IValidatedStruct
    {
        /// <summary>
        /// Accepts every combination, including all three null. A non-null message returned here
        /// would make the constructor throw ValidationFailed.
        /// </summary>
        public static string Validate
        (
            AppLastInstallTaskState? appLastInstallTaskState,
            AppLastUpdateTaskState? appLastUpdateTaskState,
            AppLastRepairTaskState? appLastRepairTaskState)
        {

            return null;
        }

        public AppLastInstallTaskState? AppLastInstallTaskState { get; }
        public AppLastUpdateTaskState? AppLastUpdateTaskState { get; }
        public AppLastRepairTaskState? AppLastRepairTaskState { get; }

        public bool IsValid { get; }

        public AppLastFilesOperationTaskState
        (
            AppLastInstallTaskState? appLastInstallTaskState,
            AppLastUpdateTaskState? appLastUpdateTaskState,
            AppLastRepairTaskState? appLastRepairTaskState)
        {
            // Zeroes every field first, so the struct is fully assigned before its properties are
            // set, and IsValid stays false if a check below throws.
            this = default(AppLastFilesOperationTaskState);

            Arg.IsValid(appLastInstallTaskState, nameof(appLastInstallTaskState));
            Arg.IsValid(appLastUpdateTaskState, nameof(appLastUpdateTaskState));
            Arg.IsValid(appLastRepairTaskState, nameof(appLastRepairTaskState));

            {
                string validationError = Validate(appLastInstallTaskState, appLastUpdateTaskState, appLastRepairTaskState);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            this.AppLastInstallTaskState = appLastInstallTaskState;
            this.AppLastUpdateTaskState = appLastUpdateTaskState;
            this.AppLastRepairTaskState = appLastRepairTaskState;
            // Set last, so an instance is marked valid only once every check above has passed.
            IsValid = true;
        }

        /// <summary>
        /// Example: state.ModifyAppLastInstallTaskState(null) returns a new value with no install
        /// state and with the same update and repair states, checked again by the constructor.
        /// </summary>
        public AppLastFilesOperationTaskState ModifyAppLastInstallTaskState(AppLastInstallTaskState? newAppLastInstallTaskState)
        {
            return new AppLastFilesOperationTaskState(newAppLastInstallTaskState, AppLastUpdateTaskState, AppLastRepairTaskState);
        }

        public AppLastFilesOperationTaskState ModifyAppLastUpdateTaskState(AppLastUpdateTaskState? newAppLastUpdateTaskState)
        {
            return new AppLastFilesOperationTaskState(AppLastInstallTaskState, newAppLastUpdateTaskState, AppLastRepairTaskState);
        }

        public AppLastFilesOperationTaskState ModifyAppLastRepairTaskState(AppLastRepairTaskState? newAppLastRepairTaskState)
        {
            return new AppLastFilesOperationTaskState(AppLastInstallTaskState, AppLastUpdateTaskState, newAppLastRepairTaskState);
        }

        public override string ToString()
        {
            return "{"+$"\"AppLastInstallTaskState\" = {AppLastInstallTaskState}, \"AppLastUpdateTaskState\" = {AppLastUpdateTaskState}, \"AppLastRepairTaskState\" = {AppLastRepairTaskState}"+"}";
        }
    }
}
