using System;
namespace InterfaceLink
{
    /// <summary>
    /// A link between the host and the target.
    /// </summary>
    public abstract class ILink : IDisposable
    {
        /// <summary>
        /// Opens the link and tests it against the target. Throws LLLinkAbortedException when
        /// Abort was called before.
        /// </summary>
        /// <returns>1 when the target answered, 0 when it could not be reached</returns>
        public abstract int InitComm();

        /// <summary>
        /// Aborts the link; may be called from another thread.
        /// </summary>
        public abstract void Abort();

        /// <summary>
        /// Releases the link and its native resources.
        /// </summary>
        public abstract void Dispose();
    }
}
