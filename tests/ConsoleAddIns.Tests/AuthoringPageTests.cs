using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cyleno.Virt.Extensions.VMware.UI;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI;
using Xunit;
using ObjectNotFoundException = Cyleno.Virt.Extensions.VMware.UI.ObjectNotFoundException;

namespace ConsoleAddIns.Tests
{
    /// <summary>
    /// 017's pages as the console's wizard drives them, over the management group of
    /// Data/localhost.xml. WinForms on Mono needs a display (CI runs the tests under Xvfb).
    /// </summary>
    public class AuthoringPageTests
    {
        const string Vmware = "Cyleno.Virt.Extensions.VMware.";
        /// <summary>
        /// "Pack!Class" form, e.g. Library + "VMHOST" =
        /// "Cyleno.Virt.Extensions.VMware.Library!Cyleno.Virt.Extensions.VMware.VMHOST".
        /// </summary>
        const string Library = Vmware + "Library!" + Vmware;

        static AuthoringPageTests()
        {
            // Set in the static constructor so it holds before any ManagementGroup is created. It
            // points the "localhost" group at the Data folder beside the test assembly.
            Environment.SetEnvironmentVariable("OPSMGR_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"));
        }

        static ManagementPack Pack(ManagementGroup managementGroup, string name)
        {
            // Single throws unless exactly one pack has the name.
            return managementGroup.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + name + "'")).Single();
        }

        /// <summary>
        /// A null target leaves the monitor's target alone. Otherwise "Pack!Class" is split at '!'
        /// to find the class in that pack.
        /// </summary>
        static MonitorContext Context(string target = null)
        {
            var managementGroup = new ManagementGroup("localhost");
            var context = new MonitorContext(managementGroup, Pack(managementGroup, "Custom.Monitors"));
            context.Monitor.DisplayName = "Test monitor";
            if (target != null)
                context.Monitor.Target = Pack(managementGroup, target.Split('!')[0]).GetClass(target.Split('!')[1]);
            return context;
        }

        /// <summary>
        /// LoadPageConfig comes last, after the context, header and input XML it reads have been
        /// set.
        /// </summary>
        static T Load<T>(T page, MonitorContext context, string input) where T : UIPage
        {
            page.MonitorContext = context;
            page.HeaderText = "Header";
            page.InputConfigurationXml = input;
            page.LoadPageConfig();
            return page;
        }

        [Theory]
        [InlineData("VMHOST", "5", "$Target/Property[Type=\"SysLib!System.Entity\"]/DisplayName$")]
        [InlineData("VMGUEST", "8", "$Target/Property[Type=\"Virt!Cyleno.Virt.Extensions.VMware.VMGUEST\"]/id$")]
        public void AlarmNamePageReadsTheNameAndWritesNameIndexAndTypeProperty(string target, string index, string typeProperty)
        {
            // Elements the page does not know, such as <Other />, are left out of the saved
            // output.
            var page = Load(new AlarmNamePage(), Context(Library + target), "<AlarmName>Host connection lost</AlarmName><Other />");
            Assert.Equal("Host connection lost", page.Controls["textBox"].Text);
            Assert.True(page.IsConfigValid);

            page.Controls["textBox"].Text = "Host power state";
            Assert.True(page.SavePageConfig());
            // Saving adds TargetParamIndex and TypeProperty taken from the monitor's target class:
            // 5 for VMHOST and 8 for VMGUEST in the inline data.
            Assert.Equal("<AlarmName>Host power state</AlarmName><TargetParamIndex>" + index + "</TargetParamIndex><TypeProperty>" + typeProperty + "</TypeProperty>",
                page.OutputConfigurationXml);
        }

        [Fact]
        public void AlarmNamePageWithABlankNameIsInvalidAndWritesNothing()
        {
            var page = Load(new AlarmNamePage(), Context(Library + "VMHOST"), "<AlarmName></AlarmName>");
            Assert.False(page.IsConfigValid);
            page.Controls["textBox"].Text = "x";
            Assert.True(page.IsConfigValid);
            // A whitespace-only name counts as blank.
            page.Controls["textBox"].Text = "  ";
            Assert.False(page.IsConfigValid);
            Assert.False(page.SavePageConfig());
            // A refused save leaves OutputConfigurationXml null.
            Assert.Null(page.OutputConfigurationXml);
        }

        [Fact]
        public void ServiceNamePageReadsAndWritesTheNameAndRefusesASpace()
        {
            var page = Load(new ServiceNamePage(), Context(), "<ServiceName>vpxd</ServiceName>");
            Assert.Equal("vpxd", page.Controls["textBox"].Text);
            Assert.True(page.IsConfigValid);
            Assert.True(page.SavePageConfig());
            Assert.Equal("<ServiceName>vpxd</ServiceName>", page.OutputConfigurationXml);

            page.Controls["textBox"].Text = "vmware vpxd";
            Assert.False(page.IsConfigValid);
            Assert.False(page.SavePageConfig());
            // A refused save keeps the output of the last successful save.
            Assert.Equal("<ServiceName>vpxd</ServiceName>", page.OutputConfigurationXml);
        }

        [Fact]
        public void VmwareGeneralPageOffersOnlyTheSupportedLibraryClassesAndSavesTheChosenTarget()
        {
            var context = Context();
            var page = new VmwareMonitorGeneralPage { PageParamsXml = "<TargetedType>" + Library + "VMGUEST</TargetedType>" };
            Load(page, context, null);
            var combo = (ComboBox)page.Controls["VmwareClassCombo"];
            var offered = combo.Items.Cast<ManagementPackClass>().ToList();
            // Classes are offered in GetClassNames order, all from the Library pack.
            Assert.Equal(VmwareClassParamIndexSet.GetClassNames(), offered.Select(c => c.Name));
            Assert.All(offered, c => Assert.Equal(Vmware + "Library", c.GetManagementPack().Name));
            Assert.Equal(Vmware + "VMGUEST", ((ManagementPackClass)combo.SelectedItem).Name);
            Assert.True(page.IsConfigValid);

            // The index from GetClassNames is valid because the combo items follow that order, as
            // asserted above.
            combo.SelectedIndex = VmwareClassParamIndexSet.GetClassNames().IndexOf(Vmware + "VMCCR");
            Assert.True(page.SavePageConfig());
            // Saving writes the chosen class to the monitor's target.
            Assert.Equal(Vmware + "VMCCR", context.Monitor.Target.Name);
        }

        [Fact]
        public void VmwareGeneralPageKeepsTheMonitorsTargetAndRefusesItWhenUnsupported()
        {
            var context = Context("Microsoft.Windows.Library!Microsoft.Windows.Computer");
            var page = new VmwareMonitorGeneralPage { PageParamsXml = "<TargetedType>" + Library + "VMHOST</TargetedType>" };
            Load(page, context, null);
            // A target outside the supported classes selects nothing, and the refused save leaves
            // the target unchanged.
            Assert.Null(((ComboBox)page.Controls["VmwareClassCombo"]).SelectedItem);
            Assert.False(page.SavePageConfig());
            Assert.Equal("Microsoft.Windows.Computer", context.Monitor.Target.Name);
        }

        [Fact]
        public void GeneralPageAppliesTheDefaultTargetAndReportsOneTheManagementGroupLacks()
        {
            // Each call builds a new page on a new context, so the cases below share no state.
            Func<string, Cyleno.Virt.Extensions.VMware.UI.MonitorGeneralPage> page = target =>
                new Cyleno.Virt.Extensions.VMware.UI.MonitorGeneralPage { MonitorContext = Context(), PageParamsXml = "<TargetedType>" + target + "</TargetedType>" };

            var general = page("Microsoft.Windows.Library!Microsoft.Windows.Computer");
            general.LoadPageConfig();
            Assert.True(general.SavePageConfig());
            Assert.Equal("Microsoft.Windows.Computer", general.MonitorContext.Monitor.Target.Name);

            // A class missing from the management group raises the page's ObjectNotFoundException
            // naming ManagementPackClass, wrapping the SDK's own exception.
            var missingClass = Assert.Throws<ObjectNotFoundException>(() => page(Library + "VMRESOURCEPOOL").LoadPageConfig());
            Assert.Equal(typeof(ManagementPackClass), missingClass.ObjectType);
            Assert.IsType<Microsoft.EnterpriseManagement.Common.ObjectNotFoundException>(missingClass.InnerException);
            // A missing pack is reported with ObjectType ManagementPack.
            var missingPack = Assert.Throws<ObjectNotFoundException>(() => page("Absent.Library!Absent.Class").LoadPageConfig());
            Assert.Equal(typeof(ManagementPack), missingPack.ObjectType);
            // A target with more than one '!' is an ArgumentException.
            Assert.Throws<ArgumentException>(() => page("A!B!C").LoadPageConfig());
        }
    }
}
