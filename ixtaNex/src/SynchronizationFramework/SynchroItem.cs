/*
 * Base item for synchronization sets; it records which side, old or new, it came from, and
 * dispatches itself to a visitor by reflection.
 */
using System;
using System.Reflection;

namespace ixtaNex.SynchronizationFramework
{
    public abstract class SynchroItem : ISynchronizable
    {
        private ItemSideEnum itemSide;

        public enum ItemSideEnum
        {
            Old, New, Undefined
        }

        public ItemSideEnum ItemSide
        {
            get
            {
                return itemSide;
            }
            set
            {
                itemSide = value;
            }
        }

        public SynchroItem()
        {
            itemSide = ItemSideEnum.Undefined;
        }

        public SynchroItem(ItemSideEnum itemSide)
        {
            this.itemSide = itemSide;
        }

        public void Accept(SynchronizationVisitor visitor)
        {
            // Looks up a public Visit overload by the item's runtime type; if none exists the call
            // does nothing, and an exception inside Visit arrives wrapped in
            // TargetInvocationException.
            MethodInfo methodInfo = visitor.GetType().GetMethod("Visit", new Type[] { this.GetType() });
            if (methodInfo != null)
            {
                methodInfo.Invoke(visitor, new object[] { this });
            }
        }
    }
}
