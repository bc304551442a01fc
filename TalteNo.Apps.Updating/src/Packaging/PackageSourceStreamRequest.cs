/*
 * Immutable request for a package source stream, made of source info and a byte offset. It is
 * validated on construction, and its Modify methods return changed copies.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public struct PackageSourceStreamRequest : IValidatedStruct
    {
        /// <summary>
        /// Returns a reason the pair is invalid, or null. After Arg.IsValid passes for both
        /// arguments, the constructor throws ValidationFailed on any non-null reason.
        /// </summary>
        public static string Validate( AppRemotePackageSourceInfo info, BytesCount offset)
        {
            return null;
        }

        public AppRemotePackageSourceInfo Info { get; }
        public BytesCount Offset { get; }

        public bool IsValid { get; }

        public PackageSourceStreamRequest( AppRemotePackageSourceInfo info, BytesCount offset)
        {
            Arg.IsValid(info, nameof(info));
            Arg.IsValid(offset, nameof(offset));
            string validationFailedReason = Validate( info, offset);
            if (validationFailedReason != null)
            {
                throw new ValidationFailed(validationFailedReason);
            }

            Info = info;
            Offset = offset;

            // Set last, so it is true only for values built here. A default instance reports
            // false.
            IsValid = true;
        }

        public PackageSourceStreamRequest ModifyInfo( AppRemotePackageSourceInfo newInfo)
        {
            return new PackageSourceStreamRequest( newInfo, Offset);
        }
        /// <summary>
        /// Goes through the constructor, so the new offset is validated and this instance stays
        /// unchanged.
        /// </summary>
        public PackageSourceStreamRequest ModifyOffset( BytesCount newOffset)
        {
            return new PackageSourceStreamRequest( Info, newOffset);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Info)}\" = {Info}, \"{nameof(Offset)}\" = {Offset}" + "}";
        }
    }
}
