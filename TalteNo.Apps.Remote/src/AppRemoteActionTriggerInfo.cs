/*
 * Wraps a single trigger type in an immutable validated struct. The constructor calls Validate,
 * stores the type and sets IsValid. ModifyType builds a new instance from the new type alone.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemoteActionTriggerInfo : IValidatedStruct
    {
        public static string Validate(AppRemoteActionTriggerType type)
        {
            return null;
        }

        /// <summary>
        /// Unlike the other structs here, this constructor makes no Arg.IsValid call, so type goes
        /// straight to Validate, which accepts every value.
        /// </summary>
        public AppRemoteActionTriggerInfo(AppRemoteActionTriggerType type)
            : this()
        {
            string errorMessage = Validate(type);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            Type = type;

            IsValid = true;
        }

        public AppRemoteActionTriggerType Type { get; }

        public bool IsValid { get; }

        public AppRemoteActionTriggerInfo ModifyType(AppRemoteActionTriggerType newType)
        {
            // Type is the only field, so no current state is carried over.
            return new AppRemoteActionTriggerInfo(newType);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Type)}\" = {Type}" + "}";
        }
    }
}
