/*
 * Visitor-pattern hook: an implementer accepts a SynchronizationVisitor.
 */
namespace ixtaNex.SynchronizationFramework
{
  internal interface ISynchronizable
  {
    void Accept(SynchronizationVisitor visitor);
  }
}
