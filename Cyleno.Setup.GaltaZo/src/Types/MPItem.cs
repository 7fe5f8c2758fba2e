using System.IO;

namespace Cyleno.Setup.GaltaZo.Types
{
    /// <summary>
    /// One management pack file, named by its file name, with the state filled in by verification.
    /// </summary>
    public class MPItem
    {
        /// <summary>
        /// Full path to MP file
        /// </summary>
        public string FullPath { get; private set; }

        /// <summary>
        /// MP display name
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// MP state
        /// </summary>
        public MPState State { get; set; }

        public MPItem(string fullPath)
        {
            FullPath = fullPath;
            // For example a path ending in "Pack.Library.mp" gives "Pack.Library"; this name is
            // matched against verification results.
            DisplayName = string.IsNullOrEmpty(FullPath) ? null : Path.GetFileNameWithoutExtension(FullPath);
            State = MPState.NoInfo;
        }
    }
}
