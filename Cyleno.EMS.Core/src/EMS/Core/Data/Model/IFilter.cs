/*
 * Predicate that decides whether a topology element is accepted.
 */
namespace Cyleno.EMS.Core.Data.Model
{
    public interface IFilter
    {
        bool Accept(TopologyElement element);
    }
}
