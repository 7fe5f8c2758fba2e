/*
 * Gathers install-time data from files on disk. One method reads the DBPath setting from a config
 * file in a product folder and returns it, with any load error, as a single XML string. The other
 * loads a database XML file and reports whether any topology node attribute is named SshUser. The
 * two methods share no state and can be called in any order.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Cyleno.EMS.InstallExtension
{
   public sealed class DataCollector
   {
      public string CollectDataForUpgrageStep(string upgradingProductPath)
      {
         if (upgradingProductPath == null)
            throw new ArgumentNullException(nameof(upgradingProductPath));

         // If the config file is absent, the value stays null and no error is recorded.
         var lorbetiaMCSExeConfig = new FileInfo(Path.Combine(upgradingProductPath, "lorbetiaMCS.exe.config"));
         Exception ex = null;
         string customDBPath = null;
         if (lorbetiaMCSExeConfig.Exists)
         {
            try
            {
               XDocument xDoc = null;
               using (var fs = lorbetiaMCSExeConfig.OpenRead())
               {
                  xDoc = XDocument.Load(fs);
               }
               // Matches setting elements at any depth whose name attribute is DBPath; only the
               // first match's value element is read.
               var dbPathSetting = xDoc.XPathSelectElement("//setting[@name='DBPath']/value");
               if (dbPathSetting != null)
                  customDBPath = dbPathSetting.Value;
            }
            catch (Exception e)
            {
               // Load or parse failures are caught so the caller still gets XML, with an Error
               // element added below.
               ex = e;
            }
         }
         // A missing setting still produces a Value element, left empty rather than omitted.
         var properties = new XElement("Property",
            new XAttribute("name", Constants.CustomDBPathParameterName),
            new XAttribute("methodName", "GetCustomDBPath"),
            new XAttribute("argument0", upgradingProductPath ?? "<NULL>"),
            new XElement("Value", customDBPath ?? string.Empty)
         );
         if (ex != null)
            properties.Add(
               new XElement("Error", ex.ToString(), new XAttribute("type", ex.GetType().FullName), new XAttribute("message", ex.Message ?? string.Empty))
            );

         var data = new XElement("InstallExtensionData",
            new XAttribute("action", "Upgrade"),
            new XElement("Properties", properties)
         );
         // Output is one unindented line.
         return data.ToString(SaveOptions.DisableFormatting);
      }

      public bool HasCOSPartitionEnabledVmwareTargets(string dbFullPath)
      {
         if (!File.Exists(dbFullPath))
            throw new FileNotFoundException(dbFullPath);

         var doc = XDocument.Parse(File.ReadAllText(dbFullPath));
         // Lookups use the root's namespace so elements in a default namespace still match.
         var ns = doc.Root.Name.Namespace;

         var hasSshAuth = false;
         // Stops at the first SshUser name; absence of any yields false.
         foreach (var attribute in doc.Descendants(ns + "TopologyNodeAttribute"))
         {
            var nameElement = attribute.Element(ns + "Name");
            if (nameElement != null && nameElement.Value == "SshUser")
            {
               hasSshAuth = true;
               break;
            }
         }


         return hasSshAuth;
      }
   }
}
