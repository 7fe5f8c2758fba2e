/*
 * Holds a one-element Items list for binding; its single HierarchyNodeViewModel wraps the root
 * data object and the display-name property, with null as its third argument.
 */
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.Collections.Generic;
using System.Linq;

namespace Cyleno.Visualization.Library.Controls
{
    public class MainViewModel
    {
        public List<HierarchyNodeViewModel> Items { get; set; }

        public MainViewModel(IDataObject root, string displayNameProperty)
        {
            Items = new HierarchyNodeViewModel[] {
                new HierarchyNodeViewModel(root, displayNameProperty, null)}.ToList();
        }
    }
}
