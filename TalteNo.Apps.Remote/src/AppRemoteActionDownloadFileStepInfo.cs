/*
 * Holds the data for one download step: a sequence of Text sources and one Text path template,
 * both required. Both arguments pass through Arg.IsValid and then Validate before they are stored.
 * Each Modify method swaps one value and reruns the same constructor, so the receiver never
 * changes.
 */
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionDownloadFileStepInfo : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] ImmutableArray<Text> fileSources, [NotNull] Text filePathTemplate)
        {
            return null;
        }

        [NotNull]
        public ImmutableArray<Text> FileSources { get; }

        [NotNull]
        public Text FilePathTemplate { get; }

        /// <summary>
        /// True only once both values are stored. A default instance reports false and holds null
        /// for both.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// The sources and the template are checked one at a time first, and then together in
		/// Validate. A non-null message stops construction with ValidationFailed, so no instance
		/// with unchecked values is produced.
		/// </summary>
		public AppRemoteActionDownloadFileStepInfo([NotNull] ImmutableArray<Text> fileSources, [NotNull] Text filePathTemplate)
        {
            Arg.IsValid(fileSources, nameof(fileSources));
            Arg.IsValid(filePathTemplate, nameof(filePathTemplate));

            string validationError = Validate(fileSources, filePathTemplate);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			FileSources = fileSources;
            FilePathTemplate = filePathTemplate;
            IsValid = true;
        }

        /// <summary>
        /// Keeps FilePathTemplate and rebuilds through the constructor, so the new sources are
        /// checked exactly as at first construction.
        /// </summary>
        [NotNull]
        public AppRemoteActionDownloadFileStepInfo ModifyFileSources([NotNull] ImmutableArray<Text> newFileSources)
        {
            return new AppRemoteActionDownloadFileStepInfo(newFileSources, FilePathTemplate);
        }

        [NotNull]
        public AppRemoteActionDownloadFileStepInfo ModifyFilePathTemplate([NotNull] Text newFilePathTemplate)
        {
            return new AppRemoteActionDownloadFileStepInfo(FileSources, newFilePathTemplate);
        }

        public override string ToString()
        {
            return "{" +
                $"\"FileSources\" = {FileSources}, \"FilePathTemplate\" = {FilePathTemplate}" +
                "}";
        }
    }
}
