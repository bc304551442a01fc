/*
 * Autofac module that gathers this assembly's registrations into one unit. Load registers the
 * supplied core module first and then calls AutoLoad, which invokes each function class's static
 * RegisterInContainer on the same builder. Autofac runs the registered lambdas only when a service
 * is resolved, so the order of these calls does not decide whether one function's delegate can
 * depend on another's; each dependency only has to be registered somewhere in the built container
 * by then.
 */
using Autofac;
using TalteNo.Apps.Remote;

namespace TalteNo.Apps.Remote.Properties
{
    public class AssemblyModule : Module
    {
        /// <summary>
        /// Supplied by the caller and not created here; Load registers this exact instance.
        /// </summary>
        private readonly TalteNo.Core.Properties.AssemblyModule _coreModule;
        
        /// <summary>
        /// Only stores the core module; nothing is registered until Autofac calls Load.
        /// </summary>
        public AssemblyModule(TalteNo.Core.Properties.AssemblyModule coreModule)
        {
            _coreModule = coreModule;
        }

        /// <summary>
        /// Autofac calls this with the builder this module was registered on.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            // Registering the core module here lets a caller register just this module and get
            // both sets of registrations.
            builder.RegisterModule(_coreModule);
            
            // Function registrations are added after the core module on the same builder.
            AutoLoad(builder);
        }
        
        private void AutoLoad(ContainerBuilder builder)
        {
            // Adding a function class means adding its RegisterInContainer call to this list; a
            // class left out gets no registration from this module.
            global::TalteNo.Apps.Remote.DoesAppRemoteDiffContainsDataFile.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.DoesAppRemoteDiffContainsPatchFile.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteActionsInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteContentDataFileInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteContentInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteDiffDataFileInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteDiffInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteDiffPatchFileInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteLowestVersionWithDiffId.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemotePack1UnpackInfoA.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemotePack1UnpackInfoB.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemotePackageMetaText.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemotePackageSourceInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemotePackageSourcesInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemotePackageUnpackPassword.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteStartInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionDirPaths.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionDirsInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionEntriesInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionEntryPaths.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionFileInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionFilePaths.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionFilesInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetAppRemoteVersionMetaInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetCountryCode.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredAppRemoteChunkNewIndex.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredAppRemotePack1FileUnpackInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredAppRemotePack1FilesUnpackInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredAppRemotePackageBytesRanges.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredAppRemotePackageChunksRanges.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemoteContentInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemoteDiffInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePack1FileUnpackInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePack1FilesUnpackInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePack1Info.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePackageChunksInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePackageInfoA.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePackageInfoB.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePackageSourceInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRange.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemotePackageSourcesInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetFilteredNewAppRemoteZipInfo.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.GetMergedFilteredAppRemotePackageChunksRange.RegisterInContainer(builder);
            // These three factories resolve GetAppRemoteInfoDelegate, LogDelegate,
            // BeginLogRegionDelegate and EndLogRegionDelegate only at resolution time, so all four
            // must be registered in the built container by then, whatever their place in this
            // list.
            global::TalteNo.Apps.Remote.IsAppRemoteAuthTokenRequired.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.IsAppRemoteLicenseSecretRequired.RegisterInContainer(builder);
            global::TalteNo.Apps.Remote.IsAppRemotePasswordRequired.RegisterInContainer(builder);
            // ParseAppRemoteHash resolves only the three logging delegates, not
            // GetAppRemoteInfoDelegate.
            global::TalteNo.Apps.Remote.ParseAppRemoteHash.RegisterInContainer(builder);
        }
    }
}
