/*
 * Callbacks made while merging topologies: an element appended under a parent, an element made
 * obsolete, or two elements found equal.
 */
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Helpers
{
    public interface IMergeInspector
    {
        void ElementAppended(TopologyElement parentElem, TopologyElement newElem);
        void ElementObsolete(TopologyElement obsoleteElem);
        void ElementAreEqual(TopologyElement lElem, TopologyElement rElem);
    }
}
