/*
 * Holds the state kept for one remote app: a secret fixed at construction, an auth key that can be
 * replaced later, and caches of remote info keyed by version or by patch link. Every cache starts
 * empty. Nothing in this class fills, reads or expires the caches; callers do that.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
	public sealed class AppRemote
	{
		[NotNull]
		public AppSecret Secret { get; }

		[CanBeNull]
		public AppAuthKey? AuthKey { get; set; }

		[CanBeNull]
		public AppRemoteInfo? InfoCache { get; set; }

		[CanBeNull]
		public ImmutableArray<AppRemoteActionInfo>? ActionsInfoCache { get; set; }

		/// <summary>
		/// The value type is nullable, so a version can be stored with a null package info.
		/// ContainsKey separates that case from a version that was never stored.
		/// </summary>
		[NotNull]
		public Dictionary<AppVersionId, AppRemotePackageInfo?> ContentInfoCache { get; } = 
            new Dictionary<AppVersionId, AppRemotePackageInfo?>();

		[NotNull]
		public Dictionary<AppVersionPatchLinkId, AppRemotePackageInfo> DiffInfoCache { get; } =
            new Dictionary<AppVersionPatchLinkId, AppRemotePackageInfo>();

		[NotNull]
		public Dictionary<AppVersionId, ImmutableArray<AppRemoteVersionEntryInfo>> VersionEntriesInfoCache { get; } = 
            new Dictionary<AppVersionId, ImmutableArray<AppRemoteVersionEntryInfo>>();

		/// <summary>
		/// This cache and VersionMetaInfoCache have setters, so a caller can swap in a whole new
		/// dictionary. Code still holding the old reference keeps seeing the old entries.
		/// </summary>
		[NotNull]
		public Dictionary<AppVersionId, ImmutableArray<AppRemoteVersionFileInfo>> VersionFilesInfoCache { get; set; } = 
            new Dictionary<AppVersionId, ImmutableArray<AppRemoteVersionFileInfo>>();

		[NotNull]
		public Dictionary<AppVersionId, ImmutableArray<AppRemoteVersionDirInfo>> VersionDirsInfoCache { get; } = 
            new Dictionary<AppVersionId, ImmutableArray<AppRemoteVersionDirInfo>>();

		[NotNull]
		public Dictionary<AppVersionId, AppRemoteVersionMetaInfo> VersionMetaInfoCache { get; set; } = 
            new Dictionary<AppVersionId, AppRemoteVersionMetaInfo>();

		public AppRemote([NotNull] AppSecret secret, [CanBeNull] AppAuthKey? authKey)
		{
			Secret = secret;
			AuthKey = authKey;
		}
	}
}
