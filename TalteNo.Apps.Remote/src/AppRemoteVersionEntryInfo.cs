/*
 * Describes one entry of a version, either a file or a directory but never both and never neither.
 * The constructor checks each part with Arg.IsValid, then Validate enforces the one-of-two rule
 * and any message is thrown as ValidationFailed. The implicit conversions wrap a file or directory
 * info as a one-sided entry. Path reads from whichever side is present, and the Modify methods go
 * back through the constructor.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote version file or directory info.
    /// </summary>
    public struct AppRemoteVersionEntryInfo : IValidatedStruct
    {
        /// <summary>
        /// The neither-set case is tested before the both-set case. It returns null only when
        /// exactly one argument has a value.
        /// </summary>
        public static string Validate(AppRemoteVersionFileInfo? fileInfo, AppRemoteVersionDirInfo? dirInfo)
        {
            if(fileInfo == null && dirInfo == null)
            {
                return "At least one value must be provided.";
            }

            if(fileInfo != null && dirInfo != null)
            {
                return "Only one value must be provided.";
            }

            return null;
        }


        public static implicit operator AppRemoteVersionEntryInfo(AppRemoteVersionFileInfo value)
        {
            return new AppRemoteVersionEntryInfo(fileInfo: value, dirInfo: null);
        }

        public static implicit operator AppRemoteVersionEntryInfo(AppRemoteVersionDirInfo value)
        {
            return new AppRemoteVersionEntryInfo(fileInfo: null, dirInfo: value);
        }


        /// <summary>
        /// The file side is checked before the directory side. The throw can only happen for an
        /// entry that skipped the constructor, such as default(AppRemoteVersionEntryInfo), where
        /// both parts are null.
        /// </summary>
        public AppPath Path
        {
            get
            {
                if (FileInfo != null)
                {
                    return FileInfo.Value.Path;
                }
                else if (DirInfo != null)
                {
                    return DirInfo.Value.Path;
                }
                else
                {
                    throw new UnpredictedCondition("Invalid values");
                }
            }
        }
        
        public AppRemoteVersionFileInfo? FileInfo { get; }
        public AppRemoteVersionDirInfo? DirInfo { get; }

        public AppRemoteVersionEntryInfo(AppRemoteVersionFileInfo? fileInfo, AppRemoteVersionDirInfo? dirInfo)
        {
            Arg.IsValid(fileInfo, nameof(fileInfo));
            Arg.IsValid(dirInfo, nameof(dirInfo));

            string validationResult = Validate(fileInfo, dirInfo);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            FileInfo = fileInfo;
            DirInfo = dirInfo;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field FileInfo.
        /// </summary>
        public AppRemoteVersionEntryInfo ModifyFileInfo(AppRemoteVersionFileInfo? newFileInfo)
        {
            // The directory side is kept. On a directory entry, a non-null newFileInfo sets both
            // sides and throws. On a file entry, null leaves neither side set and also throws.
            return new AppRemoteVersionEntryInfo(
                fileInfo: newFileInfo,
                dirInfo: DirInfo
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field DirInfo.
        /// </summary>
        public AppRemoteVersionEntryInfo ModifyDirInfo(AppRemoteVersionDirInfo? newDirInfo)
        {
            return new AppRemoteVersionEntryInfo(
                fileInfo: FileInfo,
                dirInfo: newDirInfo
            );
        }


        /// <summary>
        /// Is true only after the constructor's checks pass, and false for a default struct.
        /// </summary>
        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(FileInfo)}\" = {FileInfo}, \"{nameof(DirInfo)}\" = {DirInfo}" + "}";
        }
    }
}
