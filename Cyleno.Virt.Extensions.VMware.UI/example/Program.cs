// Example that does the Operations Manager console's part for 017's authoring pages (the console
// does not run here): connects to this machine's management group (the SDK stand-in's data),
// authors a monitor into the unsealed pack Custom.Monitors with one wizard's pages, "alarm" (the
// default: VMware target and vCenter alarm name) or "service" (target and service name). Each page
// is put on a form, loaded with its input configuration, edited as an author would, and saved;
// the output configuration is printed. Run under Xvfb: xvfb-run -a mono <this exe> [alarm|service]
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI;

namespace Cyleno.Virt.Extensions.VMware.UI.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            var managementGroup = new ManagementGroup("localhost");
            var pack = managementGroup.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = 'Custom.Monitors'")).Single();
            var context = new MonitorContext(managementGroup, pack);
            context.Monitor.DisplayName = "Cyleno example monitor";
            using (var form = new Form { Text = "Create a Unit Monitor", ClientSize = new Size(447, 440) })
            {
                form.Show();
                bool saved;
                if (args.FirstOrDefault() == "service")
                {
                    saved = Show(form, new MonitorGeneralPage { PageParamsXml = "<TargetedType>Microsoft.Windows.Library!Microsoft.Windows.Computer</TargetedType>" }, context, null, page => { })
                            && Show(form, new ServiceNamePage(), context, "<ServiceName>vpxd</ServiceName>", page => page.Controls["textBox"].Text = "vmware-vpxd");
                }
                else
                {
                    saved = Show(form, new VmwareMonitorGeneralPage { PageParamsXml = "<TargetedType>Cyleno.Virt.Extensions.VMware.Library!Cyleno.Virt.Extensions.VMware.VMGUEST</TargetedType>" }, context, null,
                                page => ((ComboBox)page.Controls["VmwareClassCombo"]).SelectedIndex = VmwareClassParamIndexSet.GetClassNames().IndexOf("Cyleno.Virt.Extensions.VMware.VMHOST"))
                            && Show(form, new AlarmNamePage(), context, "<AlarmName>Host connection lost</AlarmName>", page => page.Controls["textBox"].Text = "Host connection and power state");
                }
                Console.WriteLine("Monitor \"" + context.Monitor.DisplayName + "\" targets " + context.Monitor.Target?.Name);
                return saved ? 0 : 1;
            }
        }

        static bool Show(Form form, UIPage page, MonitorContext context, string input, Action<UIPage> edit)
        {
            page.MonitorContext = context;
            page.HeaderText = page.GetType().Name;
            page.InputConfigurationXml = input;
            form.Controls.Clear();
            form.Controls.Add(page);
            page.LoadPageConfig();
            Application.DoEvents();
            edit(page);
            Application.DoEvents();
            var saved = page.SavePageConfig();
            Console.WriteLine(page.GetType().Name + ": valid " + page.IsConfigValid + ", saved " + saved + (page.OutputConfigurationXml == null ? "" : ", output " + page.OutputConfigurationXml));
            return saved;
        }
    }
}
