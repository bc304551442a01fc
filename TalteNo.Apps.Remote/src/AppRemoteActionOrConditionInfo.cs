/*
 * Wraps a list of AppRemoteActionConditionInfo values as the Or node. Together with the And node
 * it lets conditions nest, because each listed condition may hold further groups.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionOrConditionInfo : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] List<AppRemoteActionConditionInfo> conditions)
        {
            return null;
        }

        [NotNull]
        public List<AppRemoteActionConditionInfo> Conditions { get; }

        /// <summary>
        /// Becomes true only at the end of the constructor. A default instance has it false and a
        /// null Conditions.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// Only a null check runs on the list before Validate. The list is kept by reference, so
		/// later edits by the caller are visible through Conditions.
		/// </summary>
		public AppRemoteActionOrConditionInfo([NotNull] List<AppRemoteActionConditionInfo> conditions)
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
        public AppRemoteActionOrConditionInfo ModifyConditions([NotNull] List<AppRemoteActionConditionInfo> newConditions)
        {
            return new AppRemoteActionOrConditionInfo(newConditions);
        }

        public override string ToString()
        {
            return "{" +
                $"\"Conditions\" = {Conditions}" +
                "}";
        }
    }
}
