/*
 * Autofac module that, when loaded, registers the core module it was given and then each of the
 * four HTTP getters.
 */
using Autofac;

namespace TalteNo.Network.Properties
{

    public class AssemblyModule : Module
    {

        private readonly TalteNo.Core.Properties.AssemblyModule _coreModule;

        public AssemblyModule(TalteNo.Core.Properties.AssemblyModule coreModule)
        {
            _coreModule = coreModule;
        }

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Because the core module is registered from inside this one, registering only this
            // module also brings in the core registrations.
            builder.RegisterModule(_coreModule);
            AutoLoad(builder);
        }

        private void AutoLoad(ContainerBuilder builder)
        {
            GetBufferedHttpStreamedResponse.RegisterInContainer(builder);
            GetHttpResponse.RegisterInContainer(builder);
            GetHttpStreamedResponse.RegisterInContainer(builder);
            GetHttpTextResponse.RegisterInContainer(builder);
        }
    }
}
