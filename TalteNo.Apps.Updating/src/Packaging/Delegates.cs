/*
 * Defines the package-reading model: a package yields files one at a time, and each file exposes a
 * readable content stream. The delegates here look up package info for a set of file update
 * strategies, then open a package from that info. A package in pack1 or zip format is built from
 * files info, format-specific unpack info, an IPackageStream and a size. That package stream is
 * itself built from source infos, optionally with chunk info, through source, source-part and
 * multisource streams created from request objects. Most Read members fill a caller's
 * Buffer<byte>, return a StreamReadResult and accept optional handlers for invalid or expired app
 * auth keys.
 */
using System.Threading;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// Returns one package info per call for the whole array of strategies, given a target version
    /// and an optional license secret and password. The handlers here are the "AndReturn" kind,
    /// unlike the installation delegates.
    /// </summary>
    public delegate ImmutableArray<AppRemotePackageInfo> GetFileUpdateStrategiesPackagesInfoDelegate(
        AppRemote appRemote,
        AppVersionId targetVersionId,
        AppLicenseSecret? licenseSecret,
        AppPassword? password,
        ImmutableArray<FileUpdateStrategy> strategies,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Takes only the package info, with no cancellation token or exception handlers.
    /// </summary>
    public delegate IPackageDisposable GetPackageDelegate(AppRemotePackageInfo info);

    /// <summary>
    /// Shares its parameter list with GetZipDelegate except for the unpack info type, which carries
    /// the format-specific details.
    /// </summary>
    public delegate IPackageDisposable GetPack1Delegate(
        ImmutableArray<AppRemotePackageFileInfo> filesInfo,
        AppRemotePack1UnpackInfo unpackInfo,
        IPackageStream stream,
        BytesCount size
    );

    public delegate IPackageDisposable GetZipDelegate(
        ImmutableArray<AppRemotePackageFileInfo> filesInfo,
        AppRemoteZipUnpackInfo unpackInfo,
        IPackageStream stream,
        BytesCount size
    );

    /// <summary>
    /// Represents a package containing a certain number of files and their metadata that are accessible one by one.
    /// </summary>
    public interface IPackage : IBaseDisposable
    {
        /// <summary>
        /// Pairs with GetProcessedBytes to give the package's total size and how much of it has
        /// been consumed.
        /// </summary>
        BytesCount TotalBytes { get; }

        /// <summary>
        /// Hands out the package's files one by one, as the summary above describes. Each returned
        /// file is a disposable type.
        /// </summary>
        IPackageFileDisposable GetNextFile(
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);

        BytesCount GetProcessedBytes();
    }

    /// <summary>
    /// Represents a file in a package, provides access to metadata and file content stream.
    /// </summary>
    public interface IPackageFile : IBaseDisposable
    {
        /// <summary>
        /// The file's content, read through IPackageFileStream.Read.
        /// </summary>
        IPackageFileStream Stream { get; }
    }

    /// <summary>
    /// Represents an app data file that can be contained within a package.
    /// </summary>
    public interface IPackageDataFile : IPackageFile
    {
        /// <summary>
        /// A data file carries a single VersionId, whereas a patch file carries both a source and a
        /// target version.
        /// </summary>
        AppPath Path { get; }

        AppVersionId VersionId { get; }
    }

    /// <summary>
    /// Represents an app patch file that can be contained within a package.
    /// </summary>
    public interface IPackagePatchFile : IPackageFile
    {
        AppPath Path { get; }

        /// <summary>
        /// The version the patch applies to; TargetVersionId is the version it produces.
        /// </summary>
        AppVersionId SourceVersionId { get; }

        AppVersionId TargetVersionId { get; }

        /// <summary>
        /// Marks a patch with no content, exposed separately from its stream.
        /// </summary>
        bool IsPatchEmpty { get; }
    }

    /// <summary>
    /// Represents a file data or patch in a package, provides methods to access file content as a stream of bytes.
    /// </summary>
    public interface IPackageFileStream : IBaseDisposable
    {
        /// <summary>
        /// Fills the buffer and reports the outcome through StreamReadResult. The optional handlers
        /// cover only auth-key failures.
        /// </summary>
        StreamReadResult Read(
            Buffer<byte> buffer,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
    }

    /// <summary>
    /// The simplest pack1 file factory: it wraps file info around a content stream that already
    /// exists.
    /// </summary>
    public delegate IPackageFileDisposable GetPack1FileADelegate(
        AppRemotePackageFileInfo info,
        IPackageFileStream stream
    );

    /// <summary>
    /// Builds a file from a raw pack1 source stream, plus the encryption, compression method and
    /// unpack password. GetPack1FileStreamDelegate takes the same four stream inputs.
    /// </summary>
    public delegate IPackageFileDisposable GetPack1FileBDelegate(
        AppRemotePackageFileInfo info,
        IPack1FileSourceStream sourceStream,
        AppRemotePack1Encryption encryption,
        AppRemotePack1CompressionMethod compressionMethod,
        AppRemotePack1UnpackPassword password
    );

    /// <summary>
    /// Starts from the whole package stream and per-file unpack info. Its token and out-of-range
    /// handler are the same kinds that GetPack1FileSourceStreamDelegate takes.
    /// </summary>
    public delegate IPackageFileDisposable GetPack1FileCDelegate(
        AppRemotePackageFileInfo info,
        IPackageStream packageStream,
        AppRemotePack1FileUnpackInfo unpackInfo,
        AppRemotePack1Encryption encryption,
        AppRemotePack1CompressionMethod compressionMethod,
        AppRemotePack1UnpackPassword password,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<PackageFileSourceStreamOutOfRange> onPackageFileSourceStreamOutOfRange = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Selects the byte range from startPos for length bytes within the package stream. When that
    /// range does not fit the stream, the PackageFileSourceStreamOutOfRange handler is the
    /// reporting path.
    /// </summary>
    public delegate IPack1FileSourceStreamDisposable GetPack1FileSourceStreamDelegate(
        IPackageStream packageStream,
        BytesCount startPos,
        BytesCount length,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<PackageFileSourceStreamOutOfRange> onPackageFileSourceStreamOutOfRange = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Produces the readable content stream from a pack1 source stream, using the given encryption,
    /// compression method and password.
    /// </summary>
    public delegate IPackageFileStreamDisposable GetPack1FileStreamDelegate(
        IPack1FileSourceStream sourceStream,
        AppRemotePack1Encryption encryption,
        AppRemotePack1CompressionMethod compressionMethod,
        AppRemotePack1UnpackPassword password
    );

    /// <summary>
    /// The zip counterpart reads through SharpZipLib's ZipInputStream instead of a pack1 source
    /// stream.
    /// </summary>
    public delegate IPackageFileDisposable GetZipFileDelegate(
        AppRemotePackageFileInfo info,
        ICSharpCode.SharpZipLib.Zip.ZipInputStream stream
    );
    
    /// <summary>
    /// chunksInfo is nullable. The two delegates below split the same inputs into a with-chunks
    /// variant that requires the value and a without-chunks variant that omits it.
    /// </summary>
    public delegate IPackageStreamDisposable GetPackageStreamDelegate(
        ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
        AppRemotePackageChunksInfo? chunksInfo,
        BytesCount size
    );

    public delegate IPackageStreamDisposable GetPackageWithChunksStreamDelegate(
        ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
        AppRemotePackageChunksInfo chunksInfo,
        BytesCount size
    );

    public delegate IPackageStreamDisposable GetPackageWithoutChunksStreamDelegate(
        ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
        BytesCount size
    );

    public delegate IPackageSourceStreamDisposable GetPackageSourceStreamDelegate(
        PackageSourceStreamRequest request
    );
    
    /// <summary>
    /// Returns a nullable request built from a stream context, so some contexts yield no part
    /// request.
    /// </summary>
    public delegate PackageSourcePartStreamRequest? GetPackageSourcePartStreamRequestDelegate(
        PackageSourceStreamContext context
    );
    
    public delegate IPackageSourcePartStreamDisposable GetPackageSourcePartStreamDelegate(
        PackageSourcePartStreamRequest request
    );

    public delegate IPackageMultisourceStreamDisposable GetPackageMultisourceStreamDelegate(
        PackageMultisourceStreamRequest request
    );

    /// <summary>
    /// Returns object and raises PackageStreamPosOutOfRange through its handler when targetPos
    /// cannot be reached.
    /// </summary>
    public delegate object MovePackageStreamPosDelegate(
        IPackageStream stream,
        BytesCount targetPos,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<PackageStreamPosOutOfRange> onPackageStreamPosOutOfRange = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Represents a stream of bytes for the entire package file.
    /// </summary>
    public interface IPackageStream : IBaseDisposable
    {
        /// <summary>
        /// Length, the current position and the buffered byte count are each exposed separately
        /// from Read.
        /// </summary>
        BytesCount Length { get; }
        BytesCount GetCurrentPosition();

        StreamReadResult Read(
            Buffer<byte> buffer,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);

        /// <summary>
        /// Reports the bytes held in a buffer, distinct from the current position.
        /// </summary>
        BytesCount GetBufferedBytes();
    }

    /// <summary>
    /// Represents a stream that aggregates data from multiple sources while keeping track of buffered bytes.
    /// </summary>
    public interface IPackageMultisourceStream : IBaseDisposable
    {
        /// <summary>
        /// The multisource stream's Read has the same shape as IPackageStream.Read but exposes no
        /// length or position.
        /// </summary>
        StreamReadResult Read(
            Buffer<byte> buffer,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);

        BytesCount GetBufferedBytes();
    }

    /// <summary>
    /// A source stream that provides access to the entire package stream.
    /// </summary>
    public interface IPackageSourceStream : IBaseDisposable
    {
        /// <summary>
        /// Source and source-part streams add a PackageSourceStreamReadFailure handler that the
        /// higher-level streams do not take.
        /// </summary>
        StreamReadResult Read(
            Buffer<byte> buffer,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<PackageSourceStreamReadFailure> onPackageSourceStreamReadFailure = null,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
        );

        BytesCount GetBufferedBytes();
    }

    /// <summary>
    /// A source stream that provides access to the entire package file part.
    /// </summary>
    public interface IPackageSourcePartStream : IBaseDisposable
    {
        /// <summary>
        /// Same Read signature as IPackageSourceStream; the two interfaces differ only in whether
        /// they cover the whole package or one part.
        /// </summary>
        StreamReadResult Read(
            Buffer<byte> buffer,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<PackageSourceStreamReadFailure> onPackageSourceStreamReadFailure = null,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
        );

        BytesCount GetBufferedBytes();
    }

    /// <summary>
    /// A virtual stream representing a file data or patch stream within a pack1 package.
    /// </summary>
    public interface IPack1FileSourceStream : IBaseDisposable
    {
        /// <summary>
        /// The pack1 file source stream exposes its Length and Read, but no position or
        /// buffered-bytes query.
        /// </summary>
        BytesCount Length { get; }

        StreamReadResult Read(
            Buffer<byte> buffer,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
    }
}
