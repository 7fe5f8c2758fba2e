/*
 * Empty base for visitors whose Visit methods SynchroItem.Accept finds by reflection.
 */
namespace ixtaNex.SynchronizationFramework
{
    public abstract class SynchronizationVisitor
    {
        protected SynchronizationVisitor()
        {

        }
    }
}
