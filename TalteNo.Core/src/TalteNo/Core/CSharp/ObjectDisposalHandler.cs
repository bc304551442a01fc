namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Keeps whether its owner has been disposed.
    /// </summary>
    public class ObjectDisposalHandler
    {
        private readonly object _owner;

        public bool IsDisposed { get; private set; }

        public ObjectDisposalHandler(object owner)
        {
            Assert.IsNotNull(owner);
            _owner = owner;
        }

        public void MarkAsDisposed()
        {
            IsDisposed = true;
        }

        public void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                throw new UsageOfDisposedObject(_owner.GetType().Name);
            }
        }
    }
}
