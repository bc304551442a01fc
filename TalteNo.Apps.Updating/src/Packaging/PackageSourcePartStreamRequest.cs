/*
 * Immutable, validated request pairing one package source part info with a byte offset.
 * Construction validates both arguments and then runs Validate. IsValid becomes true only at the
 * end, so a default instance reports false.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
	public struct PackageSourcePartStreamRequest : IValidatedStruct
	{
		public static string Validate(AppRemotePackageSourcePartInfo info, BytesCount offset)
		{
			return null;
		}

		public AppRemotePackageSourcePartInfo Info { get; }

		public BytesCount Offset { get; }

		public bool IsValid { get; }

		public PackageSourcePartStreamRequest(AppRemotePackageSourcePartInfo info, BytesCount offset) : this()
		{
			Arg.IsValid(info, nameof(info));
			Arg.IsValid(offset, nameof(offset));

			var validationError = Validate(info, offset);

			if (validationError != null)
			{
				throw new ValidationFailed(validationError);
			}

			Info = info;
			Offset = offset;
			IsValid = true;
		}

		/// <summary>
		/// Changes one field by building a new request through the constructor, which validates it
		/// again.
		/// </summary>
		public PackageSourcePartStreamRequest ModifyInfo(AppRemotePackageSourcePartInfo newInfo)
		{
			return new PackageSourcePartStreamRequest(newInfo, Offset);
		}

		public PackageSourcePartStreamRequest ModifyOffset(BytesCount newOffset)
		{
			return new PackageSourcePartStreamRequest(Info, newOffset);
		}

		public override string ToString()
		{
			return "{" +
				   $"\"{nameof(Info)}\" = {Info}, " +
				   $"\"{nameof(Offset)}\" = {Offset}" +
				   "}";
		}
	}
}
