using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote package download info.
    /// </summary>
    public struct AppRemotePackageInfo : IValidatedStruct
    {
        /// <summary>
        /// No rule is enforced across these values yet; a non-null return would make the
        /// constructor throw ValidationFailed.
        /// </summary>
        public static string Validate(
             ImmutableArray<AppRemotePackageFileInfo> filesInfo,
             AppRemotePackageUnpackInfo unpackInfo,
             ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
             AppRemotePackageChunksInfo? chunksInfo,
             BytesCount size)
        {
            return null;
        }

        public ImmutableArray<AppRemotePackageFileInfo> FilesInfo { get; }
        public AppRemotePackageUnpackInfo UnpackInfo { get; }
        public ImmutableArray<AppRemotePackageSourceInfo> SourcesInfo { get; }
        public AppRemotePackageChunksInfo? ChunksInfo { get; }

        /// <summary>
        /// Total package size.
        /// </summary>
        public BytesCount Size { get; }

        /// <summary>
        /// Each argument is checked with Arg.IsValid before the combined Validate runs, so Validate
        /// only ever sees values that are valid on their own.
        /// </summary>
        public AppRemotePackageInfo(
             ImmutableArray<AppRemotePackageFileInfo> filesInfo,
             AppRemotePackageUnpackInfo unpackInfo,
             ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
             AppRemotePackageChunksInfo? chunksInfo,
             BytesCount size)
        {
            Arg.IsValid(filesInfo, nameof(filesInfo));
            Arg.IsValid(unpackInfo, nameof(unpackInfo));
            Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
            // ChunksInfo is optional: a null value is passed through to Arg.IsValid as it is.
            Arg.IsValid(chunksInfo, nameof(chunksInfo));
            Arg.IsValid(size, nameof(size));

            // Fields are assigned only after validation passes, so a constructed instance never
            // holds rejected values.
            string validationResult = Validate(filesInfo, unpackInfo, sourcesInfo, chunksInfo, size);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            FilesInfo = filesInfo;
            UnpackInfo = unpackInfo;
            SourcesInfo = sourcesInfo;
            ChunksInfo = chunksInfo;
            Size = size;
            // IsValid is set only here. A default(AppRemotePackageInfo) skips the constructor and
            // reports IsValid as false.
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field FilesInfo.
        /// </summary>
        public AppRemotePackageInfo ModifyFilesInfo(ImmutableArray<AppRemotePackageFileInfo> newFilesInfo)
        {
            // Each Modify method builds a new instance through the constructor, so the changed
            // value goes through the same validation and the original stays unchanged.
            return new AppRemotePackageInfo(
                filesInfo: newFilesInfo,
                unpackInfo: UnpackInfo,
                sourcesInfo: SourcesInfo,
                chunksInfo: ChunksInfo,
                size: Size
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field UnpackInfo.
        /// </summary>
        public AppRemotePackageInfo ModifyUnpackInfo(AppRemotePackageUnpackInfo newUnpackInfo)
        {
            return new AppRemotePackageInfo(
                filesInfo: FilesInfo,
                unpackInfo: newUnpackInfo,
                sourcesInfo: SourcesInfo,
                chunksInfo: ChunksInfo,
                size: Size
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field SourcesInfo.
        /// </summary>
        public AppRemotePackageInfo ModifySourcesInfo(ImmutableArray<AppRemotePackageSourceInfo> newSourcesInfo)
        {
            return new AppRemotePackageInfo(
                filesInfo: FilesInfo,
                unpackInfo: UnpackInfo,
                sourcesInfo: newSourcesInfo,
                chunksInfo: ChunksInfo,
                size: Size
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field ChunksInfo.
        /// </summary>
        public AppRemotePackageInfo ModifyChunksInfo(AppRemotePackageChunksInfo? newChunksInfo)
        {
            return new AppRemotePackageInfo(
                filesInfo: FilesInfo,
                unpackInfo: UnpackInfo,
                sourcesInfo: SourcesInfo,
                chunksInfo: newChunksInfo,
                size: Size
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Size.
        /// </summary>
        public AppRemotePackageInfo ModifySize(BytesCount newSize)
        {
            return new AppRemotePackageInfo(
                filesInfo: FilesInfo,
                unpackInfo: UnpackInfo,
                sourcesInfo: SourcesInfo,
                chunksInfo: ChunksInfo,
                size: newSize
            );
        }


        public bool IsValid { get; }

        public override string ToString()
        {
            // Collections and nested structs print through their own ToString, so the output
            // depends on those types.
            return "{" + $"\"{nameof(FilesInfo)}\" = {FilesInfo}, \"{nameof(UnpackInfo)}\" = {UnpackInfo}, \"{nameof(SourcesInfo)}\" = {SourcesInfo}, \"{nameof(ChunksInfo)}\" = {ChunksInfo}, \"{nameof(Size)}\" = {Size}" + "}";
        }
    }
}
