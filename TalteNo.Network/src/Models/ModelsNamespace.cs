namespace TalteNo.Network.Models
{
    /// <summary>
    /// Holds the TalteNo.Network.Models namespace that the parts import; the request and response
    /// types are in TalteNo.Network.
    /// </summary>
    internal static class ModelsNamespace
    {
    }
}
