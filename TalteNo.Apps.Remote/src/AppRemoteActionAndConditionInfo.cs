/*
 * Wraps a list of AppRemoteActionConditionInfo values. Each of those values can hold an And or an
 * Or node in turn, so the two types nest into a condition tree of any depth.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionAndConditionInfo : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] List<AppRemoteActionConditionInfo> conditions)
        {
            return null;
        }

        [NotNull]
        public List<AppRemoteActionConditionInfo> Conditions { get; }

        /// <summary>
        /// Set only as the constructor's last step. A default(AppRemoteActionAndConditionInfo)
        /// therefore reports false and has a null Conditions.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// The list gets only a null check before Validate is consulted, and a non-null message
		/// aborts with ValidationFailed. The list is stored by reference, not copied, so later
		/// edits by the caller show through Conditions.
		/// </summary>
		public AppRemoteActionAndConditionInfo([NotNull] List<AppRemoteActionConditionInfo> conditions)
        {
            Arg.IsNotNull(conditions, nameof(conditions));

            string validationError = Validate(conditions);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			Conditions = conditions;
            IsValid = true;
        }

        [NotNull]
        public AppRemoteActionAndConditionInfo ModifyConditions([NotNull] List<AppRemoteActionConditionInfo> newConditions)
        {
            return new AppRemoteActionAndConditionInfo(newConditions);
        }

        public override string ToString()
        {
            return "{" +
                $"\"Conditions\" = {Conditions}" +
                "}";
        }
    }
}
