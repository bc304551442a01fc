/*
 * Autofac module that registers the core assembly's module and then this assembly's components
 * into one ContainerBuilder. The constructor receives the core module. When Autofac runs Load, the
 * base Load runs first, then the core module is registered into the same builder, and then
 * AutoLoad hands the builder to each component's static RegisterInContainer.
 */
using Autofac;
using TalteNo.Core.Properties;

namespace TalteNo.Apps.Properties
{
    /// <summary>
    /// Derives from Autofac's Module, so all registration happens in Load, not in the constructor.
    /// </summary>
    public class AssemblyModule : Module
    {
        /// <summary>
        /// The core module that Load registers; it is set only in the constructor and cannot be
        /// replaced afterwards, because it is readonly.
        /// </summary>
        private readonly TalteNo.Core.Properties.AssemblyModule _coreModule;
        
        /// <summary>
        /// Stores the core module exactly as given, without a null check, so that Load can add it
        /// to the same builder.
        /// </summary>
        public AssemblyModule(TalteNo.Core.Properties.AssemblyModule coreModule)
        {
            _coreModule = coreModule;
        }
        
        /// <summary>
        /// Autofac calls this when the module is registered with a builder; it is not meant to be
        /// called directly.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            // Keep this before AutoLoad: by Autofac's default, the last registration of a service
            // wins, so this order lets app components take precedence over core registrations of
            // the same service.
            builder.RegisterModule(_coreModule);
            
            AutoLoad(builder);
        }
        
        /// <summary>
        /// Each line passes the builder to one component's static RegisterInContainer, and the
        /// calls run in listed order, so if two register the same service, the later one becomes
        /// the default. This module registers a component only through a line in this list.
        /// </summary>
        private void AutoLoad(ContainerBuilder builder)
        {
            AddAppFileExecutableRightsIfRequired.RegisterInContainer(builder);
            AddExecutableRightsToAppFiles.RegisterInContainer(builder);
            CleanUnregisteredAppEmptyParentDirs.RegisterInContainer(builder);
            CreateAppDir.RegisterInContainer(builder);
            CreateAppFile.RegisterInContainer(builder);
            CreateAppRootDir.RegisterInContainer(builder);
            DecryptAppEncryptedPassword.RegisterInContainer(builder);
            DecryptAppLicenseSecret.RegisterInContainer(builder);
            DeleteAppDir.RegisterInContainer(builder);
            DeleteAppDirIfExists.RegisterInContainer(builder);
            DeleteAppFile.RegisterInContainer(builder);
            DeleteAppFileIfExists.RegisterInContainer(builder);
            DeleteAppFileOrDir.RegisterInContainer(builder);
            DeleteAppMetaDataEntry.RegisterInContainer(builder);
            DeleteAppMetaDataFile.RegisterInContainer(builder);
            DoesAppDirExist.RegisterInContainer(builder);
            DoesAppFileExist.RegisterInContainer(builder);
            DoesAppNeedRepair.RegisterInContainer(builder);
            DoesAppRootDirExist.RegisterInContainer(builder);
            EncryptAppLicenseSecret.RegisterInContainer(builder);
            EncryptAppPassword.RegisterInContainer(builder);
            GetAppDirPaths.RegisterInContainer(builder);
            GetAppEncryptedLicenseSecret.RegisterInContainer(builder);
            GetAppEncryptedPassword.RegisterInContainer(builder);
            GetAppEntriesInfo.RegisterInContainer(builder);
            GetAppEntryFullPath.RegisterInContainer(builder);
            GetAppEntryInfo.RegisterInContainer(builder);
            GetAppEntryPaths.RegisterInContainer(builder);
            GetAppExtraEntriesInfoFilePath.RegisterInContainer(builder);
            GetAppFilePaths.RegisterInContainer(builder);
            GetAppFileSize.RegisterInContainer(builder);
            GetAppFilexxHash.RegisterInContainer(builder);
            GetAppInfo.RegisterInContainer(builder);
            GetAppInstalledVersionId.RegisterInContainer(builder);
            GetAppLastFilesOperationTaskState.RegisterInContainer(builder);
            GetAppLastInstalledVersionId.RegisterInContainer(builder);
            GetAppLastUnfinishedWriteFileDataOperationInfo.RegisterInContainer(builder);
            GetAppLicenseKey.RegisterInContainer(builder);
            GetAppLicenseSecret.RegisterInContainer(builder);
            GetAppMetaDataDeprecatedFilePaths.RegisterInContainer(builder);
            GetAppMetaDataEntry.RegisterInContainer(builder);
            GetAppMetaDataFilePath.RegisterInContainer(builder);
            GetAppPassword.RegisterInContainer(builder);
            GetAppSecret.RegisterInContainer(builder);
            GetAppStartInfo.RegisterInContainer(builder);
            GetDefaultAppMetaData.RegisterInContainer(builder);
            GetParentAppPath.RegisterInContainer(builder);
            IsAppFileCurrentPlatformExecutable.RegisterInContainer(builder);
            IsAppInstalled.RegisterInContainer(builder);
            MoveApp.RegisterInContainer(builder);
            PatchAppFile.RegisterInContainer(builder);
            ReadAppExtraEntriesInfo.RegisterInContainer(builder);
            ReadAppMetaData.RegisterInContainer(builder);
            ReadAppMetaDataFromFile.RegisterInContainer(builder);
            // These lines carry the Serialization prefix because the components live in
            // TalteNo.Apps.Serialization, which this namespace reaches by that partial name.
            Serialization.DeserializeExtraEntriesInfo.RegisterInContainer(builder);
            Serialization.DeserializeMetaData.RegisterInContainer(builder);
            Serialization.DeserializeMetaDataFormatVersion.RegisterInContainer(builder);
            Serialization.DeserializeMetaDataFrom1_x_x.RegisterInContainer(builder);
            Serialization.DeserializeMetaDataFrom2_x_x.RegisterInContainer(builder);
            Serialization.DeserializeMetaDataFromUnversionedFormat.RegisterInContainer(builder);
            Serialization.ParseMetaDataFormatVersion.RegisterInContainer(builder);
            Serialization.SerializeMetaDataTo1_1_0.RegisterInContainer(builder);
            Serialization.SerializeMetaDataTo2_0_0.RegisterInContainer(builder);
            SetAppInfo.RegisterInContainer(builder);
            SetAppInstalledVersionId.RegisterInContainer(builder);
            SetAppLastFilesOperationTaskState.RegisterInContainer(builder);
            SetAppLastInstalledVersionId.RegisterInContainer(builder);
            SetAppLastUnfinishedWriteFileDataOperationInfo.RegisterInContainer(builder);
            SetAppLicenseKeyAndSecret.RegisterInContainer(builder);
            SetAppMetaDataEntry.RegisterInContainer(builder);
            SetAppPassword.RegisterInContainer(builder);
            SetAppRootDirPermissions.RegisterInContainer(builder);
            SetAppSecret.RegisterInContainer(builder);
            SetAppStartInfo.RegisterInContainer(builder);
            StartApp.RegisterInContainer(builder);
            WriteAppMetaDataCache.RegisterInContainer(builder);
        }
    }
}
