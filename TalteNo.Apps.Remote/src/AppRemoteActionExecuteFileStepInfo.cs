/*
 * Holds one execute step: a Text path template for the file to run and a sequence of Text
 * templates for its process arguments. Both values are checked through Arg.IsValid and Validate in
 * the constructor. The struct is immutable, and each Modify method returns a rebuilt copy that
 * passes the same checks.
 */
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionExecuteFileStepInfo : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] Text filePathTemplate, [NotNull] ImmutableArray<Text> fileProcessArgsTemplate)
        {
            return null;
        }

        [NotNull]
        public Text FilePathTemplate { get; }

        [NotNull]
        public ImmutableArray<Text> FileProcessArgsTemplate { get; }

        /// <summary>
        /// Assigned true as the final constructor step. A
        /// default(AppRemoteActionExecuteFileStepInfo) reports false and has null for both
        /// templates.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// Runs the per-argument checks first and then Validate on both arguments together.
		/// Validate can therefore reject a pairing even when each value is fine alone.
		/// </summary>
		public AppRemoteActionExecuteFileStepInfo([NotNull] Text filePathTemplate, [NotNull] ImmutableArray<Text> fileProcessArgsTemplate)
        {
            Arg.IsValid(filePathTemplate, nameof(filePathTemplate));
            Arg.IsValid(fileProcessArgsTemplate, nameof(fileProcessArgsTemplate));

            string validationError = Validate(filePathTemplate, fileProcessArgsTemplate);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			FilePathTemplate = filePathTemplate;
            FileProcessArgsTemplate = fileProcessArgsTemplate;
            IsValid = true;
        }

        [NotNull]
        public AppRemoteActionExecuteFileStepInfo ModifyFilePathTemplate([NotNull] Text newFilePathTemplate)
        {
            return new AppRemoteActionExecuteFileStepInfo(newFilePathTemplate, FileProcessArgsTemplate);
        }

        /// <summary>
        /// Keeps the path template and swaps in the new argument templates. Because the copy goes
        /// through the constructor, it can throw ValidationFailed.
        /// </summary>
        [NotNull]
        public AppRemoteActionExecuteFileStepInfo ModifyFileProcessArgsTemplate([NotNull] ImmutableArray<Text> newFileProcessArgsTemplate)
        {
            return new AppRemoteActionExecuteFileStepInfo(FilePathTemplate, newFileProcessArgsTemplate);
        }

        public override string ToString()
        {
            return "{" +
                $"\"FilePathTemplate\" = {FilePathTemplate}, \"FileProcessArgsTemplate\" = {FileProcessArgsTemplate}" +
                "}";
        }
    }
}
