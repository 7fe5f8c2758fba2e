/*
 * Holds a count of a countable resource handed to a consumer and gives it back when disposed, or
 * from the finalizer if Dispose is never called. Both paths go through one release step guarded by
 * the disposed flag, which clears the held references and runs the supplied release callback.
 */
using System;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.Helpers;

namespace Cyleno.EMS.Core.Licensing
{
    public class CountedResourceToken : IDisposable
    {
        private readonly InterlockedBoolean m_disposed = new InterlockedBoolean(false);

        /// <summary> Constructor </summary>
        internal CountedResourceToken(ICountableResource countableResource, ICountableResourceConsumer resourceConsumer, int allocated, Action freeResources)
        {
            _countableResource = countableResource;
            _resourceConsumer = resourceConsumer;
            _allocated = allocated;
            FreeResources = freeResources;
        }
        ~CountedResourceToken()
        {
            // Passes false because the object is already being finalized, so suppressing
            // finalization would be pointless.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // if disposing equals true it was explicitly called by user so
            // tell gc to not call the destructor
            if (m_disposed.TrySet(true))
            {
                // The finally block makes sure the references are dropped and FreeResources runs
                // even if SuppressFinalize throws.
                try
                {
                    if (disposing)
                        GC.SuppressFinalize(this);
                }
                finally
                {
                    _countableResource = null;
                    _resourceConsumer = null;
                    FreeResources();
                }
            }
        }

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            catch (Exception e)
            {
                // Exceptions from the release callback are logged rather than rethrown, so a
                // failing release never escapes Dispose.
                NTrace.post(0, Tid<CountedResourceToken>.Instance, e.ToString());
            }
        }

        private ICountableResource _countableResource;
        private ICountableResourceConsumer _resourceConsumer;
        private int _allocated;

        private Action FreeResources;

        /// <summary>
        /// Still returns the original count after disposal, since only the resource and consumer
        /// references are cleared.
        /// </summary>
        public int Allocated
        {
            get { return _allocated; }
        }
    }
}
