namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Opens a log region; messages logged until the matching end belong to it.
    /// </summary>
    public delegate void BeginLogRegionDelegate(bool enabled);
}
