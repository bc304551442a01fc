/*
 * Autofac module that, when the container loads it, registers the factory that builds the
 * turbopatch delegate from TurboPatchFile.
 */
using Autofac;

namespace TalteNo.LibTurboPatch.Properties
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
            TurboPatchFile.RegisterInContainer(builder);
        }
    }
}
