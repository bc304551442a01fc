using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote package source part info.
    /// </summary>
    public struct AppRemotePackageSourcePartInfo : IValidatedStruct
    {
        /// <summary>
        /// Offset and size are not checked against each other or against the package size.
        /// </summary>
        public static string Validate(HttpAddress address, BytesCount offset, BytesCount size, Text? authHeaderValue)
        {
            return null;
        }


        public HttpAddress Address { get; }

        /// <summary>
        /// Package part offset.
        /// </summary>
        public BytesCount Offset { get; }

        /// <summary>
        /// Package part size.
        /// </summary>
        public BytesCount Size { get; }

        /// <summary>
        /// Additional authorization value for the source.
        /// </summary>
        public Text? AuthHeaderValue { get; }

        /// <summary>
        /// AuthHeaderValue is optional and stays null when the source needs no extra authorization
        /// value. It is still passed to Arg.IsValid.
        /// </summary>
        public AppRemotePackageSourcePartInfo(HttpAddress address, BytesCount offset, BytesCount size, Text? authHeaderValue)
        {
            Arg.IsValid(address, nameof(address));
            Arg.IsValid(offset, nameof(offset));
            Arg.IsValid(size, nameof(size));
            // A null header value is handed to Arg.IsValid like any other argument.
            Arg.IsValid(authHeaderValue, nameof(authHeaderValue));

            string validationResult = Validate(address, offset, size, authHeaderValue);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Address = address;
            Offset = offset;
            Size = size;
            AuthHeaderValue = authHeaderValue;
            // Every Modify method below rebuilds the part through this constructor, so every
            // argument is checked again.
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Address.
        /// </summary>
        public AppRemotePackageSourcePartInfo ModifyAddress(HttpAddress newAddress)
        {
            return new AppRemotePackageSourcePartInfo(
                address: newAddress,
                offset: Offset,
                size: Size,
                authHeaderValue: AuthHeaderValue
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Offset.
        /// </summary>
        public AppRemotePackageSourcePartInfo ModifyOffset(BytesCount newOffset)
        {
            return new AppRemotePackageSourcePartInfo(
                address: Address,
                offset: newOffset,
                size: Size,
                authHeaderValue: AuthHeaderValue
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Size.
        /// </summary>
        public AppRemotePackageSourcePartInfo ModifySize(BytesCount newSize)
        {
            return new AppRemotePackageSourcePartInfo(
                address: Address,
                offset: Offset,
                size: newSize,
                authHeaderValue: AuthHeaderValue
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field AuthHeaderValue.
        /// </summary>
        public AppRemotePackageSourcePartInfo ModifyAuthHeaderValue(Text? newAuthHeaderValue)
        {
            return new AppRemotePackageSourcePartInfo(
                address: Address,
                offset: Offset,
                size: Size,
                authHeaderValue: newAuthHeaderValue
            );
        }


        public bool IsValid { get; }

        public override string ToString()
        {
            // The output includes AuthHeaderValue as it stands.
            return "{" + $"\"{nameof(Address)}\" = {Address}, \"{nameof(Offset)}\" = {Offset}, \"{nameof(Size)}\" = {Size}, \"{nameof(AuthHeaderValue)}\" = {AuthHeaderValue}" + "}";
        }
    }
}
