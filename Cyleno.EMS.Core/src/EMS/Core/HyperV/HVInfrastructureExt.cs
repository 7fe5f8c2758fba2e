/*
 * Finds the Hyper-V server nodes under an infrastructure whose ids are listed and returns them in
 * an array aligned with the id array, leaving null where no node matched; matched entries of the
 * caller's id array are set to null.
 */
using System.Collections.Generic;
using Cyleno.ZentaRia.HyperV.Topology;
using System;

namespace Cyleno.EMS.Core.HyperV
{
    public static class HVInfrastructureExt
    {
        public static IEnumerable<HyperVServer> GetHyperVServers(this HVInfrastructure hvInfr, string[] hypervServerIds)
        {
            var resultSet = new HyperVServer[hypervServerIds.Length];
            var found = 0;
            foreach (var node in hvInfr.TraverseSubNodes(HVNodeType.HyperVServer))
            {
                // Stops once every id is matched, so an empty id array stops at the first node.
                if (found == hypervServerIds.Length) break;
                var hypervServer = (HyperVServer)node;
                var idx = Array.FindIndex(hypervServerIds, (id) => id == hypervServer.Id);
                if (idx >= 0)
                {
                    resultSet[idx] = hypervServer;
                    // Clearing the id keeps the same slot from matching a second node.
                    hypervServerIds[idx] = null;
                    found++;
                }
                if (found == hypervServerIds.Length) break;
            }

            return resultSet;
        }
    }
}
