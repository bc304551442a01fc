/*
 * Holds the single Text path template used by the file-absence part of
 * AppRemoteActionConditionInfo. The template is checked by Arg.IsValid and Validate at
 * construction, and is changed only by building a new instance.
 */
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionFileDoesNotExistConditionInfo : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] Text filePathTemplate)
        {
            return null;
        }

        [NotNull]
        public Text FilePathTemplate { get; }

        /// <summary>
        /// True only after the template is stored. The default value has it false and a null
        /// template.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// The template passes Arg.IsValid and then Validate. Any non-null message aborts with
		/// ValidationFailed before the property or IsValid is set.
		/// </summary>
		public AppRemoteActionFileDoesNotExistConditionInfo([NotNull] Text filePathTemplate)
        {
            Arg.IsValid(filePathTemplate, nameof(filePathTemplate));

            string validationError = Validate(filePathTemplate);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			FilePathTemplate = filePathTemplate;
            IsValid = true;
        }

        [NotNull]
        public AppRemoteActionFileDoesNotExistConditionInfo ModifyFilePathTemplate([NotNull] Text newFilePathTemplate)
        {
            return new AppRemoteActionFileDoesNotExistConditionInfo(newFilePathTemplate);
        }

        public override string ToString()
        {
            return "{" +
                $"\"FilePathTemplate\" = {FilePathTemplate}" +
                "}";
        }
    }
}
