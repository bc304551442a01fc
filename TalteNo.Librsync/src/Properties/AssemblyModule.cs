/*
 * Autofac module that registers the PatchFile and PatchFileOverwrite delegates when it is loaded
 * into a container builder.
 */
using Autofac;

namespace TalteNo.Librsync.Properties
{
    public class AssemblyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            AutoLoad(builder);
        }

        private void AutoLoad(ContainerBuilder builder)
        {
            PatchFile.RegisterInContainer(builder);
            PatchFileOverwrite.RegisterInContainer(builder);
        }
    }
}
