/*
 * Lists the machine's Win32_Volume entries as WinVolume objects holding the device id, name, label
 * and drive letter as strings.
 */
using Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure;
using System.Collections.Generic;
using System.Management;

namespace Cyleno.Virt.Extensions.HyperV.Modules.Helpers
{
    public static class WinWMIHelper
    {
        public static List<WinVolume> GetVolumes()
        {
            
            var volumes = new List<WinVolume>();

            try
            {
                // This constructor takes only a query, so the searcher uses the default WMI scope
                // instead of naming a namespace as the other helpers do.
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, Name, Label, DriveLetter FROM Win32_Volume"))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            if (collection != null)
                            {
                                foreach (ManagementBaseObject mo in collection)
                                {
                                    // A property that WMI reports as null, such as DriveLetter on
                                    // a volume with no letter, leaves that field unset, and the
                                    // volume is still added.
                                    var vol = new WinVolume();

                                    PropertyData pdata = mo.Properties["DeviceID"];
                            
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        vol.DeviceID = pdata.Value.ToString();
                            
                                    pdata = mo.Properties["Name"];
                            
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        vol.Name = pdata.Value.ToString();

                                    pdata = mo.Properties["Label"];
                            
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        vol.Label = pdata.Value.ToString();
                                    
                                    pdata = mo.Properties["DriveLetter"];
                            
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        vol.DriveLetter = pdata.Value.ToString();

                                    // Volumes are kept in enumeration order, with no filtering by
                                    // type or mount state.
                                    volumes.Add(vol);
                                    
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Any exception is swallowed and the volumes read before it are returned, so an empty
            // list may mean a failed query rather than no volumes.
            return volumes;
        }

    }
}
