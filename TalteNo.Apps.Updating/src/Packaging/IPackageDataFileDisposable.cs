namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package data file, its stream closed when disposed.
    /// </summary>
    public interface IPackageDataFileDisposable : IPackageDataFile, IPackageFileDisposable
    {
    }
}
