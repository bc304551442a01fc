/*
 * Declares the signatures for choosing how an app is updated. From an UpdateAppContext they yield
 * an overall UpdateStrategy, the directories to create, the entries to delete and per-file update
 * strategies. They also read a file's update state and check whether a patch strategy is possible
 * or a file is consistent. Each returns its result directly, and failures go to optional
 * "AndReturn" handlers that default to null.
 */
using System.Threading;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    /// <summary>
    /// Takes the same context, validation mode, token and six handlers as
    /// GetFilesUpdateStrategyDelegate, but returns a single UpdateStrategy.
    /// </summary>
    public delegate UpdateStrategy GetUpdateStrategyDelegate(
        UpdateAppContext context,
        AppValidationMode validationMode,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Takes only a version-not-found handler, with no validation mode or access handlers.
    /// GetEntriesToDeleteDelegate has the identical shape.
    /// </summary>
    public delegate ImmutableArray<AppPath> GetDirsToCreateDelegate(
        UpdateAppContext context,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null
    );

    public delegate ImmutableArray<AppPath> GetEntriesToDeleteDelegate(
        UpdateAppContext context,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null
    );

    public delegate ImmutableArray<FileUpdateStrategy> GetFilesUpdateStrategyDelegate(
        UpdateAppContext context,
        AppValidationMode validationMode,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Returns a nullable strategy for one AppPath, so a single file may have no strategy.
    /// </summary>
    public delegate FileUpdateStrategy? GetFileUpdateStrategyDelegate(
        UpdateAppContext context,
        AppValidationMode validationMode,
        AppPath path,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Takes no cancellation token and only an unauthorized-access handler. It returns a nullable
    /// state for the path.
    /// </summary>
    public delegate UpdateFileState? GetUpdateFileStateDelegate(
        App app,
        AppPath path,
        AppValidationMode validationMode,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);

    /// <summary>
    /// Takes the same remote, target version, optional license secret and password as the
    /// package-info lookup, plus a file state. It adds a handler for a missing patch link between
    /// versions.
    /// </summary>
    public delegate bool IsFileUpdatePatchesStrategyPossibleDelegate(
        AppRemote appRemote,
        AppVersionId targetVersionId,
        AppLicenseSecret? licenseSecret,
        AppPassword? password,
        UpdateFileState state,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null,
        HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound = null,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Checks a file state against the remote with only a version-not-found handler. It returns a
    /// plain bool.
    /// </summary>
    public delegate bool IsUpdateFileConsistentDelegate(
        AppRemote appRemote,
        UpdateFileState state,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null
    );
}
