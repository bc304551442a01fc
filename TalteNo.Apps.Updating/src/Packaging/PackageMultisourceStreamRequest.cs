/*
 * Immutable, validated request holding a list of package source infos and a byte offset. The
 * constructor checks both arguments with Arg.IsValid, then runs Validate and throws
 * ValidationFailed on a non-null message. IsValid is set only after that, so
 * default(PackageMultisourceStreamRequest) reports false.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
	public struct PackageMultisourceStreamRequest : IValidatedStruct
	{
		public static string Validate(ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo, BytesCount offset)
		{
			return null;
		}

		public ImmutableArray<AppRemotePackageSourceInfo> SourcesInfo { get; }

		public BytesCount Offset { get; }

		public bool IsValid { get; }

		public PackageMultisourceStreamRequest(ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo, BytesCount offset) : this()
		{
			Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
			Arg.IsValid(offset, nameof(offset));

			var validationError = Validate(sourcesInfo, offset);

			if (validationError != null)
			{
				throw new ValidationFailed(validationError);
			}

			SourcesInfo = sourcesInfo;
			Offset = offset;
			IsValid = true;
		}

		/// <summary>
		/// Both Modify methods go through the constructor, so the changed copy is validated again
		/// and the original stays as it was.
		/// </summary>
		public PackageMultisourceStreamRequest ModifySourcesInfo(ImmutableArray<AppRemotePackageSourceInfo> newSourcesInfo)
		{
			return new PackageMultisourceStreamRequest(newSourcesInfo, Offset);
		}

		public PackageMultisourceStreamRequest ModifyOffset(BytesCount newOffset)
		{
			return new PackageMultisourceStreamRequest(SourcesInfo, newOffset);
		}

		public override string ToString()
		{
			return "{" +
				   $"\"{nameof(SourcesInfo)}\" = {SourcesInfo}, " +
				   $"\"{nameof(Offset)}\" = {Offset}" +
				   "}";
		}
	}
}
