using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// An object that disposes the objects attached to it when it is disposed.
    /// </summary>
    public interface IBaseDisposable
    {
        void AttachDisposable(IDisposable disposable);
    }
}
