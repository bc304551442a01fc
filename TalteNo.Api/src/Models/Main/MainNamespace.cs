namespace TalteNo.Api.Models.Main
{
    /// <summary>
    /// Holds the TalteNo.Api.Models.Main namespace that the parts import; the main API server's
    /// models are in TalteNo.Api.Models.
    /// </summary>
    internal static class MainNamespace
    {
    }
}
