namespace TalteNo.Core.Utilities
{
    /// <summary>
    /// Holds the TalteNo.Core.Utilities namespace that the parts import; its helpers are in
    /// TalteNo.Core.CSharp.
    /// </summary>
    internal static class UtilitiesNamespace
    {
    }
}
