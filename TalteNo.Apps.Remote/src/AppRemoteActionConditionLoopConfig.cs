/*
 * Holds two Text values, a retry dialog title and a retry dialog message, which
 * AppRemoteActionInfo carries as an optional part. The struct is immutable: it is checked in its
 * constructor and changed only by building a new copy.
 */
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionConditionLoopConfig : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] Text retryDialogTitle, [NotNull] Text retryDialogMessage)
        {
            return null;
        }

        [NotNull]
        public Text RetryDialogTitle { get; }

        [NotNull]
        public Text RetryDialogMessage { get; }

        /// <summary>
        /// Set last, so it is true only for a value that went through the constructor. A default
        /// value has it false and both texts null.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// Both texts go through Arg.IsValid and then Validate. A non-null message from Validate
		/// raises ValidationFailed before any property is set.
		/// </summary>
		public AppRemoteActionConditionLoopConfig([NotNull] Text retryDialogTitle, [NotNull] Text retryDialogMessage)
        {
            Arg.IsValid(retryDialogTitle, nameof(retryDialogTitle));
            Arg.IsValid(retryDialogMessage, nameof(retryDialogMessage));

            string validationError = Validate(retryDialogTitle, retryDialogMessage);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			RetryDialogTitle = retryDialogTitle;
            RetryDialogMessage = retryDialogMessage;
            IsValid = true;
        }

        /// <summary>
        /// Returns a copy with only the title replaced. The copy passes through the same
        /// constructor checks, so this call can throw.
        /// </summary>
        [NotNull]
        public AppRemoteActionConditionLoopConfig ModifyRetryDialogTitle([NotNull] Text newRetryDialogTitle)
        {
            return new AppRemoteActionConditionLoopConfig(newRetryDialogTitle, RetryDialogMessage);
        }

        [NotNull]
        public AppRemoteActionConditionLoopConfig ModifyRetryDialogMessage([NotNull] Text newRetryDialogMessage)
        {
            return new AppRemoteActionConditionLoopConfig(RetryDialogTitle, newRetryDialogMessage);
        }

        public override string ToString()
        {
            return "{" +
                $"\"RetryDialogTitle\" = {RetryDialogTitle}, \"RetryDialogMessage\" = {RetryDialogMessage}" +
                "}";
        }
    }
}
