// Stand-in for the Operations Manager SDK's management pack bundle reader. A bundle file (.mpb)
// is XML here: a <ManagementPackBundle> root holding its packs as <ManagementPack> elements in the
// pack file format (see Configuration/ManagementPack.cs).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.EnterpriseManagement.Configuration.IO
{
    public class ManagementPackBundle
    {
        public ManagementPackBundle(string filePath)
        {
            ManagementPacks = XElement.Load(filePath).Elements("ManagementPack").Select(e => new ManagementPack(e, null)).ToList();
        }

        public IList<ManagementPack> ManagementPacks { get; private set; }
    }
}
