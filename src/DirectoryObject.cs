/*
 * Base for directory objects. IsMemberOf and GetMembers only forward to abstract Internal methods
 * that subclasses supply. Dispose sets the disposed flag before calling Dispose(true), so the
 * subclass cleanup runs at most once however often Dispose is called.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.DirectoryServices
{
    /// <summary>
    /// An object of a directory that can belong to, and contain, other objects of that directory.
    /// </summary>
    public abstract class DirectoryObject<T> : IDisposable
    {
        private bool disposed;

        public abstract string Id { get; }

        public bool IsMemberOf(T container, DirectoryServiceLevel level)
        {
            return this.IsMemberOfInternal(container, level);
        }

        public IReadOnlyCollection<T> GetMembers()
        {
            return this.GetMembersInternal();
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                this.disposed = true;
                this.Dispose(true);
            }
        }

        protected abstract bool IsMemberOfInternal(T obj, DirectoryServiceLevel level);

        protected abstract IReadOnlyCollection<T> GetMembersInternal();

        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Lets derived members raise ObjectDisposedException, named by the runtime type, once
        /// Dispose has run.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }
    }
}
