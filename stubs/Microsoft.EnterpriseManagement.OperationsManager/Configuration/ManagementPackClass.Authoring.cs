// Stand-in for the Operations Manager SDK: a class's display strings by language (console
// authoring pages, 017), read from the LanguagePacks of its pack's XML.
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public partial class ManagementPackClass
    {
        public ManagementPackDisplayString GetDisplayString(string languageCode)
        {
            var displayString = GetManagementPack().Source.Elements("LanguagePacks").Elements("LanguagePack")
                                    .Where(l => (string)l.Attribute("ID") == languageCode).Elements("DisplayStrings").Elements("DisplayString")
                                    .FirstOrDefault(d => (string)d.Attribute("ElementID") == Name && d.Attribute("SubElementID") == null)
                                ?? throw new ObjectNotFoundException("Class " + Name + " has no " + languageCode + " display string.");
            return new ManagementPackDisplayString((string)displayString.Element("Name"), (string)displayString.Element("Description"));
        }
    }

    public class ManagementPackDisplayString
    {
        internal ManagementPackDisplayString(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
    }
}
