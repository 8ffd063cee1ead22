using System;
using System.Collections.Generic;

namespace Obrotro.DirectoryServices
{
    /// <summary>
    /// Finds the objects of a directory that a search request asks for.
    /// </summary>
    public abstract class DirectoryService<TObject, TRequest> : IDisposable
        where TRequest : DirectorySearchRequest
    {
        public IEnumerable<TObject> Find(TRequest request)
        {
            return this.FindInternal(request);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected abstract IEnumerable<TObject> FindInternal(TRequest request);

        protected abstract void Dispose(bool disposing);
    }
}
