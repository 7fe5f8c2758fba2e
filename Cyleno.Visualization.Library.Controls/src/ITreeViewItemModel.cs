using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.Visualization.Library.Controls
{
    /// <summary>
    /// Interface to bind the model for a tree view item to
    /// </summary>
    public interface ITreeViewItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Must return the name of a property of the model object that is to be used
        /// as a value in a TreeViewItem based UI element
        /// </summary>
        string SelectedValuePath { get; }

        /// <summary>
        /// Must return the name of a property of the model object that is to be used
        /// as a UI representation of a TreeViewItem based UI element
        /// </summary>
        string DisplayValuePath { get; }

        /// <summary>
        /// Must return whether the model is expanded or not. It will be applied to 
        /// a TreeViewItem based UI element
        /// </summary>
        bool IsExpanded { get; set;}

        /// <summary>
        /// Must return whether the model is selected or not. It will be applied to 
        /// a TreeViewItem based UI element
        /// </summary>
        bool IsSelected { get; set; }

        /// <summary>
        /// Must return the list of all parent models from and excluding the model root to itself
        /// </summary>
        IEnumerable<ITreeViewItemModel> GetHierarchy();

        /// <summary>
        /// Must return all child-models of a given model
        /// </summary>
        IEnumerable<ITreeViewItemModel> GetChildren();
    }
}
