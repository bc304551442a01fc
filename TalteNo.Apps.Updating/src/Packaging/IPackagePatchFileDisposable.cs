namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package patch file, its stream closed when disposed.
    /// </summary>
    public interface IPackagePatchFileDisposable : IPackagePatchFile, IPackageFileDisposable
    {
    }
}
