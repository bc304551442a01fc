/*
 * Immutable pair of package source info and a byte position, validated on construction. The Modify
 * methods return changed copies.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public struct PackageSourceStreamContext : IValidatedStruct
    {
        /// <summary>
        /// Returns a failure reason or null. The constructor first checks each argument with
        /// Arg.IsValid, then throws ValidationFailed on a non-null reason.
        /// </summary>
        public static string Validate( AppRemotePackageSourceInfo info, BytesCount position)
        {
            return null;
        }

        public AppRemotePackageSourceInfo Info { get; }
        public BytesCount Position { get; }

        public bool IsValid { get; }

        public PackageSourceStreamContext( AppRemotePackageSourceInfo info, BytesCount position)
        {
            Arg.IsValid(info, nameof(info));
            Arg.IsValid(position, nameof(position));
            string validationFailedReason = Validate( info, position);
            if (validationFailedReason != null)
            {
                throw new ValidationFailed(validationFailedReason);
            }

            Info = info;
            Position = position;

            // IsValid is assigned last, so it is true only for constructed values.
            // default(PackageSourceStreamContext) has it false.
            IsValid = true;
        }

        /// <summary>
        /// Each Modify method rebuilds through the constructor, so the new value is validated again
        /// and the original is left unchanged.
        /// </summary>
        public PackageSourceStreamContext ModifyInfo( AppRemotePackageSourceInfo newInfo)
        {
            return new PackageSourceStreamContext( newInfo, Position);
        }
        public PackageSourceStreamContext ModifyPosition( BytesCount newPosition)
        {
            return new PackageSourceStreamContext( Info, newPosition);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Info)}\" = {Info}, \"{nameof(Position)}\" = {Position}" + "}";
        }
    }
}
