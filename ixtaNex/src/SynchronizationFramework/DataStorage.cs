/*
 * Lazily turns old data of type T and new data of type M into Sets through subclass hooks, caching
 * each Set and tagging its items as Old or New.
 */
namespace ixtaNex.SynchronizationFramework
{
    public abstract class DataStorage<T, M>
    {
        protected T oldData;
        protected M newData;
        protected Set oldSet = null;
        protected Set newSet = null;

        public Set OldSet
        {
            get
            {
                // Built on first read from the data given to the constructor; a null result is not
                // cached, so the hook runs again on the next read.
                if (oldSet == null)
                {
                    oldSet = GetOldSet(oldData);
                    // set all SynchroItem items of old to enum old
                    SetItemsSide(oldSet, SynchroItem.ItemSideEnum.Old);
                }
                return oldSet;
            }
        }

        public Set NewSet
        {
            get
            {
                if (newSet == null)
                {
                    newSet = GetNewSet(newData);
                    // set all SynchroItem items of new to enum new
                    SetItemsSide(newSet, SynchroItem.ItemSideEnum.New);
                }
                return newSet;
            }
        }

        public DataStorage(T oldData, M newData)
        {
            this.oldData = oldData;
            this.newData = newData;
        }

        protected abstract Set GetOldSet(T data);

        protected abstract Set GetNewSet(M data);

        /// <summary>
        /// A null set is left as it is; otherwise each item's existing ItemSide is overwritten.
        /// </summary>
        private void SetItemsSide(Set set, SynchroItem.ItemSideEnum itemSide)
        {
            if (set != null)
            {
                foreach (SynchroItem item in set)
                {
                    item.ItemSide = itemSide;
                }
            }
        }
    }
}
