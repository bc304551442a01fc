/*
 * Autofac module that assembles the container registrations for application updating. It receives
 * four already-built dependency modules through its constructor and keeps them in fields. When
 * Autofac loads it, it first registers those modules and then has each updating type add its own
 * registrations through a static RegisterInContainer call. Because of this order, the dependency
 * modules' services are registered before the updating services. In Autofac, when two
 * registrations target the same service, the later one becomes the default.
 */
using Autofac;

namespace TalteNo.Apps.Updating.Properties
{
    /// <summary>
    /// Registers services from the <see cref="Updating" /> in the container.
    /// </summary>
    public class AssemblyModule : Module
    {
        /// <summary>
        /// These fields hold module instances supplied by the caller. This class never constructs
        /// them and only hands them to the builder in Load.
        /// </summary>
        private readonly Apps.Properties.AssemblyModule _appsModule;
        private readonly Core.Properties.AssemblyModule _coreModule;
        private readonly Network.Properties.AssemblyModule _networkModule;
        private readonly Remote.Properties.AssemblyModule _appsRemoteModule;

        /// <summary>
        /// The parameter order here differs from the registration order. Only the order of the
        /// RegisterModule calls in Load decides which registrations come first.
        /// </summary>
        public AssemblyModule(
            Core.Properties.AssemblyModule coreModule,
            Network.Properties.AssemblyModule networkModule,
            Apps.Properties.AssemblyModule appsModule,
            Remote.Properties.AssemblyModule appsRemoteModule
        )
        {
            _coreModule = coreModule;
            _networkModule = networkModule;
            _appsModule = appsModule;
            _appsRemoteModule = appsRemoteModule;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // The base implementation runs before any registrations are added.
            base.Load(builder);

            // The modules are registered in this order: core, network, apps, remote. If any of
            // them register the same service, the one registered last becomes the default.
            builder.RegisterModule(_coreModule);
            builder.RegisterModule(_networkModule);
            builder.RegisterModule(_appsModule);
            builder.RegisterModule(_appsRemoteModule);

            // This runs after the dependency modules so that the updating types are registered
            // after them.
            AutoLoad(builder);
        }

        /// <summary>
        /// Each line calls a static method on one updating type, which adds that type's own
        /// registrations to the builder. A type that is missing from this list is never registered
        /// by this module. The entries are kept in alphabetical order of their names relative to
        /// the Updating namespace.
        /// </summary>
        private void AutoLoad(ContainerBuilder builder)
        {
            // These top-level types cover creating directories, deleting entries, checking free
            // space and running app actions and their steps.
            Updating.CreateAppDirs.RegisterInContainer(builder);
            Updating.DeleteAllAppEntries.RegisterInContainer(builder);
            Updating.DeleteAppExtraEntries.RegisterInContainer(builder);
            Updating.DeleteRedundantAppEntries.RegisterInContainer(builder);
            Updating.DoesDirHaveFreeSpaceForUpdatingApp.RegisterInContainer(builder);
            Updating.EvaluateAppActionCondition.RegisterInContainer(builder);
            Updating.EvaluateAppActionFilePathTemplate.RegisterInContainer(builder);
            Updating.EvaluateAppActionStepFilePathTemplate.RegisterInContainer(builder);
            Updating.ExecuteAppAction.RegisterInContainer(builder);
            Updating.ExecuteAppActionDownloadFileStep.RegisterInContainer(builder);
            Updating.ExecuteAppActionExecuteFileStep.RegisterInContainer(builder);
            Updating.ExecuteAppActionRemoveRegistryKeyStep.RegisterInContainer(builder);
            Updating.ExecuteAppActionStep.RegisterInContainer(builder);
            Updating.GetAppPackagesUpdateTaskEstimatedTotalBytesCount.RegisterInContainer(builder);
            // The Installation group covers installing a package, its files and data files, and
            // queueing patch-file tasks.
            Updating.Installation.InstallPackage.RegisterInContainer(builder);
            Updating.Installation.InstallPackageDataFile.RegisterInContainer(builder);
            Updating.Installation.InstallPackageFile.RegisterInContainer(builder);
            Updating.Installation.ProcessInstallPackagePatchFileTasksQueue.RegisterInContainer(builder);
            Updating.Installation.ScheduleInstallPackagePatchFileTask.RegisterInContainer(builder);
            Updating.Installation.WritePackageFileStreamToFile.RegisterInContainer(builder);
            Updating.Installation.WritePackageFileStreamToFileStream.RegisterInContainer(builder);
            // The Packaging group covers reading packages, their source, chunked and multisource
            // streams, and zip content.
            Updating.Packaging.GetFileUpdateStrategiesPackagesInfo.RegisterInContainer(builder);
            Updating.Packaging.GetPack1.RegisterInContainer(builder);
            Updating.Packaging.GetPack1FileA.RegisterInContainer(builder);
            Updating.Packaging.GetPack1FileB.RegisterInContainer(builder);
            Updating.Packaging.GetPack1FileC.RegisterInContainer(builder);
            Updating.Packaging.GetPack1FileSourceStream.RegisterInContainer(builder);
            Updating.Packaging.GetPack1FileStream.RegisterInContainer(builder);
            Updating.Packaging.GetPackage.RegisterInContainer(builder);
            Updating.Packaging.GetPackageMultisourceStream.RegisterInContainer(builder);
            Updating.Packaging.GetPackageSourcePartStream.RegisterInContainer(builder);
            Updating.Packaging.GetPackageSourcePartStreamRequest.RegisterInContainer(builder);
            Updating.Packaging.GetPackageSourceStream.RegisterInContainer(builder);
            Updating.Packaging.GetPackageStream.RegisterInContainer(builder);
            Updating.Packaging.GetPackageWithChunksStream.RegisterInContainer(builder);
            Updating.Packaging.GetPackageWithoutChunksStream.RegisterInContainer(builder);
            Updating.Packaging.GetZip.RegisterInContainer(builder);
            Updating.Packaging.GetZipFile.RegisterInContainer(builder);
            Updating.Packaging.MovePackageStreamPos.RegisterInContainer(builder);
            // These types cover restoring, uninstalling and updating an app and validating its
            // license key.
            Updating.RestoreApp.RegisterInContainer(builder);
            Updating.RestoreAppFile.RegisterInContainer(builder);
            // The Strategy group covers working out directories to create, entries to delete and
            // per-file update strategies.
            Updating.Strategy.GetDirsToCreate.RegisterInContainer(builder);
            Updating.Strategy.GetEntriesToDelete.RegisterInContainer(builder);
            Updating.Strategy.GetFileUpdateStrategy.RegisterInContainer(builder);
            Updating.Strategy.GetFilesUpdateStrategy.RegisterInContainer(builder);
            Updating.Strategy.GetUpdateFileState.RegisterInContainer(builder);
            Updating.Strategy.GetUpdateStrategy.RegisterInContainer(builder);
            Updating.Strategy.IsFileUpdatePatchesStrategyPossible.RegisterInContainer(builder);
            Updating.Strategy.IsUpdateFileConsistent.RegisterInContainer(builder);
            Updating.UninstallApp.RegisterInContainer(builder);
            Updating.UpdateApp.RegisterInContainer(builder);
            Updating.UpdateAppFiles.RegisterInContainer(builder);
            Updating.UpdateAppStartInfo.RegisterInContainer(builder);
            Updating.ValidateAndSaveAppLicenseKey.RegisterInContainer(builder);
            Updating.ValidateAppLicenseKeyA.RegisterInContainer(builder);
            Updating.ValidateAppLicenseKeyB.RegisterInContainer(builder);
        }
    }
}
