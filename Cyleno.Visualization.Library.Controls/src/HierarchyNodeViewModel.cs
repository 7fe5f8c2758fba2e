/*
 * Wraps a node object with Data and Children properties as a tree view item. The display name is
 * read from Data under the property name passed in. Child items are wrapped lazily on first
 * access, with the same property name and this item as their parent. The parent links let
 * GetHierarchy return the path from the root.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Functional;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.Visualization.Library.Controls
{
    /// <summary>A tree view item of a hierarchy node object ({Data, Children}), shown by a property of its Data.</summary>
    public class HierarchyNodeViewModel : ITreeViewItemModel
    {
        readonly string _displayNameProperty;
        bool _isExpanded;
        bool _isSelected;
        /// <summary>
        /// Null until Children is first read. After that the same list is returned, so later
        /// changes to the node's Children are not picked up.
        /// </summary>
        List<HierarchyNodeViewModel> _children;

        public HierarchyNodeViewModel(IDataObject node, string displayNameProperty, HierarchyNodeViewModel parent)
        {
            Node = node;
            Parent = parent;
            _displayNameProperty = displayNameProperty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IDataObject Node { get; private set; }
        public HierarchyNodeViewModel Parent { get; private set; }

        public IDataObject Data
        {
            // Null when the node has no Data or its Data is not an IDataObject.
            get { return Node["Data"] as IDataObject; }
        }

        public string DisplayName
        {
            // Null when Data is null; otherwise the string value of the named property.
            get { return Data.IfNotNull(d => d.Property<string>(_displayNameProperty)); }
        }

        public List<HierarchyNodeViewModel> Children
        {
            get
            {
                // A Children value that is not a sequence of data objects gives an empty list, so
                // leaf nodes need no special case.
                return _children ?? (_children = ((Node["Children"] as IEnumerable<IDataObject>) ?? Enumerable.Empty<IDataObject>())
                    .Select(child => new HierarchyNodeViewModel(child, _displayNameProperty, this)).ToList());
            }
        }

        /// <summary>
        /// Paths on this model that a tree view reads: Data as the selected value and DisplayName
        /// as the shown text.
        /// </summary>
        public string SelectedValuePath
        {
            get { return "Data"; }
        }

        public string DisplayValuePath
        {
            get { return "DisplayName"; }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Notifies only on a real change, so a binding that writes back the same value
                // raises no event.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    PropertyChanged.Notify(this, "IsExpanded");
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged.Notify(this, "IsSelected");
                }
            }
        }

        /// <summary>The items from the root down to this one.</summary>
        public IEnumerable<ITreeViewItemModel> GetHierarchy()
        {
            // Recurses up through Parent to the root, then appends each item on the way back. For
            // root R, child C and grandchild G, G.GetHierarchy() yields R, C, G.
            return (Parent == null ? Enumerable.Empty<ITreeViewItemModel>() : Parent.GetHierarchy()).Concat(new[] { this });
        }

        public IEnumerable<ITreeViewItemModel> GetChildren()
        {
            return Children;
        }
    }
}
