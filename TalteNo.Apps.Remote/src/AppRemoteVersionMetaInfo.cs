using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote version meta info.
    /// </summary>
    public struct AppRemoteVersionMetaInfo : IValidatedStruct
    {
        /// <summary>
        /// Only Label is required. Changes and StartInfo may be null.
        /// </summary>
        public static string Validate(Text label, Text? changes, AppStartInfo? startInfo)
        {
            return null;
        }


        /// <summary>
        /// Version label.
        /// </summary>
        public Text Label { get; }
        public Text? Changes { get; }
        public AppStartInfo? StartInfo { get; }

        /// <summary>
        /// Each argument goes through Arg.IsValid, including the nullable ones.
        /// </summary>
        public AppRemoteVersionMetaInfo(Text label, Text? changes, AppStartInfo? startInfo)
        {
            Arg.IsValid(label, nameof(label));
            Arg.IsValid(changes, nameof(changes));
            Arg.IsValid(startInfo, nameof(startInfo));

            string validationResult = Validate(label, changes, startInfo);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Label = label;
            Changes = changes;
            StartInfo = startInfo;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Label.
        /// </summary>
        public AppRemoteVersionMetaInfo ModifyLabel(Text newLabel)
        {
            // The new label is checked again by the constructor.
            return new AppRemoteVersionMetaInfo(
                label: newLabel,
                changes: Changes,
                startInfo: StartInfo
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Changes.
        /// </summary>
        public AppRemoteVersionMetaInfo ModifyChanges(Text? newChanges)
        {
            return new AppRemoteVersionMetaInfo(
                label: Label,
                changes: newChanges,
                startInfo: StartInfo
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field StartInfo.
        /// </summary>
        public AppRemoteVersionMetaInfo ModifyStartInfo(AppStartInfo? newStartInfo)
        {
            // Passing null removes the start info.
            return new AppRemoteVersionMetaInfo(
                label: Label,
                changes: Changes,
                startInfo: newStartInfo
            );
        }


        /// <summary>
        /// This is false only for a default instance.
        /// </summary>
        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Label)}\" = {Label}, \"{nameof(Changes)}\" = {Changes}, \"{nameof(StartInfo)}\" = {StartInfo}" + "}";
        }
    }
}
