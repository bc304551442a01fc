/*
 * Stores settings passed in by the host and turns them into container registrations. The
 * constructor only keeps its arguments; the work happens in Load, which Autofac runs when this
 * module is registered. Load registers the given core and network modules first, then adds two
 * factory lambdas. Those lambdas resolve GetHttpTextResponseDelegate and LogDelegate from the
 * container each time a connection is resolved, not while Load runs.
 */
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Network;

namespace TalteNo.Api.Properties
{
    /// <summary>
    /// Autofac module that pulls in the core and network modules, then registers IApiConnection and
    /// IKeysApiConnection, both sending the given client id.
    /// </summary>
    public class AssemblyModule : Module
    {
        /// <summary>
        /// Used when the host gives no API URL.
        /// </summary>
        public static readonly ApiConnectionSettings DefaultApiConnectionSettings = new ApiConnectionSettings(
            new ApiConnectionServer("api.talteno.example", "/", 443, true),
            ImmutableArray<ApiConnectionServer>.Empty);

        /// <summary>
        /// Used when the host gives no keys API URL.
        /// </summary>
        public static readonly ApiConnectionSettings DefaultKeysApiConnectionSettings = new ApiConnectionSettings(
            new ApiConnectionServer("keys.talteno.example", "/", 443, true),
            ImmutableArray<ApiConnectionServer>.Empty);

        private readonly string _clientId;
        private readonly ApiConnectionSettings _apiConnectionSettings;
        private readonly ApiConnectionSettings _keysApiConnectionSettings;
        private readonly TalteNo.Core.Properties.AssemblyModule _coreModule;
        private readonly TalteNo.Network.Properties.AssemblyModule _networkModule;

        /// <summary>
        /// Keeps the arguments as given, with no checks; nothing is registered until Autofac calls
        /// Load, so a bad value shows up only then or when a connection is resolved.
        /// </summary>
        public AssemblyModule(
            string clientId,
            ApiConnectionSettings apiConnectionSettings,
            ApiConnectionSettings keysApiConnectionSettings,
            TalteNo.Core.Properties.AssemblyModule coreModule,
            TalteNo.Network.Properties.AssemblyModule networkModule)
        {
            _clientId = clientId;
            _apiConnectionSettings = apiConnectionSettings;
            _keysApiConnectionSettings = keysApiConnectionSettings;
            _coreModule = coreModule;
            _networkModule = networkModule;
        }

        /// <summary>
        /// The core and network modules are registered before the two connection factories, and the
        /// factories run only at resolve time. With Autofac's default lifetime, each resolve of
        /// IApiConnection or IKeysApiConnection builds a new connection object.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterModule(_coreModule);
            builder.RegisterModule(_networkModule);

            // Both connections send the same client id but take their own settings, so the main
            // and keys servers can point at different hosts.
            builder.Register<IApiConnection>(context => new ApiConnection(
                _clientId,
                _apiConnectionSettings,
                context.Resolve<GetHttpTextResponseDelegate>(),
                context.Resolve<LogDelegate>()));
            builder.Register<IKeysApiConnection>(context => new KeysApiConnection(
                _clientId,
                _keysApiConnectionSettings,
                context.Resolve<GetHttpTextResponseDelegate>(),
                context.Resolve<LogDelegate>()));
        }
    }
}
