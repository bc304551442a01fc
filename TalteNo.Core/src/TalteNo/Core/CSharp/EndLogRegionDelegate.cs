namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Closes the log region opened last.
    /// </summary>
    public delegate void EndLogRegionDelegate(bool enabled);
}
