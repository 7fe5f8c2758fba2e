/*
 * Prints a NodeBase tree through TreeNodePrinter, starting from a given node or from a
 * VirtualInfrastructure's root. Each node's line is followed by one indented line per attribute.
 */
using System;
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.ADT.Tools;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.VMwareMonitor.DataModel
{
    internal sealed class VirtualInfrastructurePrinter : TreeNodePrinter<NodeBase>
    {
        public VirtualInfrastructurePrinter(NodeBase node)
            : base(node)
        {
            this.PrintLine(String.Empty);
        }

        public VirtualInfrastructurePrinter(VirtualInfrastructure vi)
            : base(vi.RootNode)
        {
            this.PrintLine(String.Empty);
        }

        protected override void PrintNode(NodeBase node)
        {
            base.PrintNode(node);

            // Each attribute goes on its own line after the base node line, prefixed with
            // IndentSize and formatted by StringExt.Save.
            foreach (var attr in node.Attributes)
            {
                this.PrintLine(this.IndentSize + StringExt.Save(attr));
            }
        }
    }
}
