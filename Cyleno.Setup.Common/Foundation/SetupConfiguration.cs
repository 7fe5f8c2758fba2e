using System;
using System.Collections.Generic;
using Cyleno.Setup.Common.Sources.Foundation;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// What one setup run does: its mode (install, modify, repair, upgrade), the suite's products
    /// with their selection, and the suite's extensions with their state. An excluded product
    /// cannot be selected.
    /// </summary>
    public class SetupConfiguration
    {
        private readonly string[] m_productNames;
        private readonly bool[] m_selected;
        private readonly bool[] m_excluded;
        private readonly Version[] m_relatedVersions;
        private readonly ExtensionInfo[] m_extensions;
        private readonly ExtensionState[] m_extensionStates;

        public SetupConfiguration(string[] productNames, ExtensionInfo[] extensions)
        {
            m_productNames = productNames;
            m_selected = new bool[productNames.Length];
            m_excluded = new bool[productNames.Length];
            m_relatedVersions = new Version[productNames.Length];
            m_extensions = extensions;
            m_extensionStates = Array.ConvertAll(extensions, extension => new ExtensionState());
        }

        public bool Modify { get; set; }
        public bool Repair { get; set; }
        public bool Upgrade { get; set; }

        public int ProductCount
        {
            get { return m_productNames.Length; }
        }

        public int ExtensionsCount
        {
            get { return m_extensions.Length; }
        }

        /// <summary>
        /// Whether the product is selected; an index that is no product of the suite throws.
        /// </summary>
        public bool this[int productIndex]
        {
            get { return m_selected[productIndex] && !m_excluded[productIndex]; }
            set { m_selected[productIndex] = value; }
        }

        /// <summary>
        /// Like the indexer, but false for an index that is no product of the suite.
        /// </summary>
        public bool TryGetProductState(int productIndex)
        {
            return productIndex >= 0 && productIndex < ProductCount && this[productIndex];
        }

        public void SetProductExclusionState(int productIndex, bool excluded)
        {
            m_excluded[productIndex] = excluded;
        }

        public string GetProductDisplayName(int productIndex)
        {
            return m_productNames[productIndex];
        }

        /// <summary>
        /// The installed version of the product that this run upgrades; 0.0 when there is none.
        /// </summary>
        public Version GetRelatedProductVersion(int productIndex)
        {
            return m_relatedVersions[productIndex] ?? new Version(0, 0);
        }

        public void SetRelatedProductVersion(int productIndex, Version version)
        {
            m_relatedVersions[productIndex] = version;
        }

        public ExtensionInfo GetExtensionInfo(int extensionIndex)
        {
            return m_extensions[extensionIndex];
        }

        public IExtensionState GetExtensionState(int extensionIndex)
        {
            return m_extensionStates[extensionIndex];
        }

        private class ExtensionState : IExtensionState
        {
            public ExtensionState()
            {
                IsVisible = true;
            }

            public bool IsSelected { get; set; }
            public bool IsVisible { get; set; }
        }
    }

    /// <summary>
    /// An extension of the suite; RequiredExtensions are the indexes of the extensions of which
    /// one at least must be selected for it.
    /// </summary>
    public class ExtensionInfo
    {
        public ExtensionInfo()
        {
            RequiredExtensions = new List<int>();
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<int> RequiredExtensions { get; set; }
    }
}
