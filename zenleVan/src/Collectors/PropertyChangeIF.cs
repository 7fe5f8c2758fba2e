namespace zenleVan.Collectors
{
    
    public enum PropertyCaches
    {
        /// <summary>
        /// Indexes for the current and previous host property caches.
        /// </summary>
        host = 0,
        old_host = 1
    }

    /// <summary>
    /// Receives property changes one at a time, followed by a call that marks the end of each
    /// batch.
    /// </summary>
    public interface PropertyChangeIF
    {
        /// <summary>
        /// Perseve change in property
        /// </summary>
        /// <param name="changeType"></param>
        /// <param name="managedObjectType"></param>
        /// <param name="vmwareId"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        void changeNotify(string changeType, string managedObjectType, string vmwareId, string propertyName, string value);
        /// <summary>
        /// Notify of the completion of change
        /// </summary>
        void endOfChangeBatch();
    }
}
