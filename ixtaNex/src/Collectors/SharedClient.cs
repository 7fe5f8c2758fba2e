/*
 * Keeps one process-wide pool of VimClient connections, keyed by a URL built from each target's
 * hostname and port; each entry is a two-element array holding the connected client and its use
 * count. allocate either copies a pooled connection into the caller's client and raises the count
 * up to a cap of two, or raw-connects a new client with a count of one. release lowers the count
 * and disconnects at zero, releaseAll drops the entry outright, and reconnect chains releaseAll
 * and allocate. Pool reads and writes happen only inside methods holding the instance lock, and
 * after shutdown every later allocate throws.
 */
using System;
using System.Collections;

namespace ixtaNex.Collectors
{
    public class SharedClient
    {
        const string TID = "VimSC";
        
        private object _lock            = new object();     // instance lock
        bool    _IsConnectionLost       = false;
        /// <summary>
        /// Reads the private lost-connection flag under the instance lock.
        /// </summary>
        public bool Connection
        {
            get { lock (_lock) { return _IsConnectionLost; } }
        }

        static SharedClient _inst       = null;             // singleton instance
        static object       _InstanceLock   = new object();
        
        Hashtable   _pool               = null;
        /// <summary>
        /// shutdown clears this flag and nothing here sets it back, so every allocate after that
        /// throws "Shutting down".
        /// </summary>
        bool        _okToRun            = true;
        
        private SharedClient ()
        {
            _pool       = new Hashtable();
        }

        public static SharedClient getInstance ()
        {
            lock (SharedClient._InstanceLock)
            {
                // The single instance is created lazily on the first call, and the static lock
                // keeps concurrent first callers from creating two.
                if (SharedClient._inst == null)
                    SharedClient._inst = new SharedClient();// only once SharedClient obj created

                return SharedClient._inst;
            }
        }


        #region 
        /// <summary>
        /// Should be used before (almost) any call to this client.
        /// Does  
        /// 1) raw connect (add to pool and increment usage count), or
        /// 2) copy already connected client to the one passed.
        /// </summary>
        /// <param name="bIgnoreExtraRefs">if true, do not increment use counter; only copy an existing connection. </param>
        #endregion
        public void allocate(VimClient client, Target t, bool bIgnoreExtraRefs)
        {
            // Monitor locks are reentrant, so reconnect can call releaseAll and allocate while it
            // already holds this lock.
            lock (_lock)
            {
                VimClient tmpClient = null;

                try
                {
                    if (!_okToRun)
                        throw new Exception("Shutting down");

                    //check for free connection --
                    object[] tuple = getPool(t);
                    if (tuple != null)
                    {
                        tmpClient               = (VimClient)tuple[0];
                        int useCount            = (int)tuple[1];
                        // Example: an entry with count 2 gets another counted allocate, and 2 + 1
                        // = 3 > 2, so the method logs, requests a restart, shuts down and returns
                        // without copying anything into client.
                        const int maxUseCount   = 2;

                        if (!bIgnoreExtraRefs && useCount + 1 > maxUseCount )
                        {
                            string err = String.Format("There is an attempt to allocate connection." + Environment.NewLine +
                                 "However, number of references will exceed the maximum ({0}) for this target ({1}). Restarting.",  
                                 maxUseCount, t.hostname);
                            NTrace.post(2, TID, err);
                            RestartService.autoRestart(err);
                            shutdown();
                            return;
                        }
                            
                        // When bIgnoreExtraRefs is true, the cap check and the increment are both
                        // skipped and only the copy happens.
                        if (!bIgnoreExtraRefs)
                            tuple[1] = ++useCount;

                        setPool(t, tuple);
                        Tally.waterMark("Shared useCount", useCount);
                            
                        client.copy(tmpClient);
                        Tally.addToCounter("Shared Connection", 1);
                        NTrace.post(2,TID, "allocate successful["+useCount+
                            "], tuple exist, " + tmpClient.ToString() + " " + tmpClient.getTarget().hostname);

                        return;
                    }

                    // An uncounted allocate never creates a connection, so it fails when the
                    // target has no entry.
                    if (bIgnoreExtraRefs)
                        throw new Exception("There are no available connections to " + t.hostname);

                    // If rawConnect throws, nothing is pooled and the exception reaches the
                    // caller.
                    tmpClient = new VimClient();
                    tmpClient.rawConnect (t);
                    // A new entry starts at count 1, so with a cap of 2 one more counted allocate
                    // is allowed before a restart.
                    tuple = new object[2] { tmpClient, 1 };// pool entry is non-existent, create a new pool entry
                    setPool(t, tuple);

                    client.copy(tmpClient);
                    NTrace.post(2, TID,"allocate successful["+1+ "], " + tmpClient.ToString() 
                        + " " + tmpClient.getTarget().hostname);
                }//try
                catch (Exception)
                {
                    throw;
                }

            }//lock
        }

        #region 
        /// <summary>Decrement use count. Disconnect if 0.</summary>
        /// <param name="bIgnoreExtraRefs">if true, do NOT decrement use counter. </param>
        #endregion
        public void release (VimClient client, bool bIgnoreExtraRefs)
        {
            lock (_lock)
            {
                // The entry is found through the client's target URL and not through the client
                // object itself.
                string hostname     = client.getTarget().hostname;
                object[] tuple      = getPool(client.getTarget());
                if (tuple == null)
                {
                    NTrace.error("CL160", TID,  "Release failed for host " + hostname);
                    return;
                }

                int useCount    = (int)tuple[1];
                
                int newCnt;
                // Example: with count 2, a counted release stores 1 and keeps the connection; with
                // count 1 it reaches 0, removes the entry and disconnects.
                if (bIgnoreExtraRefs)
                    newCnt = useCount;
                else
                    newCnt               = --useCount;

                if (newCnt > 0)
                {
                    // useCount already holds the decremented value here, so it equals newCnt.
                    tuple[1] = useCount;
                    setPool (client.getTarget(), tuple);
                    NTrace.post(4, TID, "release: useCount decremented,  useCount = " +  useCount
                        + " [" + hostname + "]");
                }
                else
                {
                    // The entry is cleared before the disconnect, and the disconnect runs on the
                    // caller's client object.
                    setPool (client.getTarget(), null);
                    client.rawDisconnect();
                }
                // The logged count can be 0 when the connection was just closed.
                NTrace.post(2, TID, "Release  successful[" + useCount +"] " + hostname);
            }
        }

        #region 
        /// <summary>Removes the pool entry of the client's target and disconnects it.
        /// Also multi-thread safe.
        /// </summary>
        #endregion
        public void releaseAll (VimClient client)
        {
            lock (_lock)
            {
                string hostname = client.getTarget().hostname;
                object[] tuple = getPool(client.getTarget());
                if (tuple == null)
                {
                    NTrace.error("CL160", TID, "ReleaseAll failed for host " + hostname);
                    return;
                }
                // The entry is dropped whatever its use count.
                setPool (client.getTarget(), null);
                client.rawDisconnect();

                NTrace.post(2, TID, "ReleaseAll  successful for host " + hostname);
            }
        }

        #region 
        /// <summary>Only called when connection is lost</summary>
        /// <param name="client"></param>
        /// <param name="target"></param>
        #endregion
        public void reconnect(VimClient client, Target target)
        {
            lock (_lock)
            {
                // After releaseAll the entry is gone, so the counted allocate always takes the
                // new-connection path and starts the count at 1, unless shutdown has already run.
                releaseAll(client);    // release and close all pending refs to client
                allocate(client, target, false);// client fully reinit by this call
            }
        }

        public void shutdown()
        {
            // allocate reads this flag under the instance lock.
            _okToRun = false;
            return;
        }

        object[] getPool(Target t)
        {
            // Targets with the same hostname and port share one entry.
            string s = VimClient.createURL(t.hostname, t.port);
            return (object[])_pool[s]; // tuple {client, useCount}
        }
        void setPool(Target t, object[] tuple)
        {
            string s = VimClient.createURL(t.hostname, t.port);
            _pool[s] = tuple;
            // Storing null keeps the key in the Hashtable, but getPool returns null for it just as
            // it does for a missing key.
            if (tuple == null)//special debug for shared null VIM client problem
                NTrace.post(2, TID,"setPool: tuple = null [" + t.hostname + "]");
        }
    }
}
