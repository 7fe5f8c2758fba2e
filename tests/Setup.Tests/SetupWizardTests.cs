/*
 * Drives the setup wizard's pages in-process as a user would. The wizard is built over the Data
 * media, the steps before a chosen page are dropped, fields are filled, and Next is pressed
 * through the controller. Message boxes raised during an action are caught by a WinForms timer,
 * which reads their text by reflection and closes them so that modal dialogs do not block the
 * test. Results are read from the engine's properties, the settings handler and the management
 * group. Parallel runs are turned off for the assembly, since the open forms and the OPSMGR_DATA
 * variable are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.GaltaZo;
using Cyleno.Setup.Wizard;
using Microsoft.EnterpriseManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests
{
    /// <summary>
    /// The wizard host with the dialog engine (014) or the collector pages (013), driven as a user
    /// would under Xvfb, over the setup media in Data/ and the SCOM stand-in's sample group.
    /// Runs begin behind the licence page, whose check the licence engine never passes.
    /// </summary>
    public class SetupWizardTests
    {
        /// <summary>
        /// The setup media root beside the test binaries, passed to every wizard as --root.
        /// </summary>
        static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        /// <summary>
        /// MessageBoxForm and its msgbox_text field are non-public members of the WinForms
        /// MessageBox, and reading them is how Answering gets a box's text; if the nested type is
        /// not found, initialising this class fails.
        /// </summary>
        static readonly FieldInfo MessageText = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);

        static SetupWizardTests()
        {
            // This is set in the static constructor, so it is in place before any test creates a
            // wizard or a management group.
            Environment.SetEnvironmentVariable("OPSMGR_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpsMgrData"));
        }

        /// <summary>Opens the wizard at the step with this title, after the setup is prepared.</summary>
        static SetupWizard Open(string title, Action<SetupWizard> prepare = null, string mode = null)
        {
            // mode is passed on as given, which is null for the default setup.
            var wizard = new SetupWizard("--root=" + Root, mode);
            // prepare runs before the steps are cut, so it can change settings that the pages read
            // when they are shown.
            prepare?.Invoke(wizard);
            // Drops every step before the titled one; for an unknown title FindIndex returns -1
            // and RemoveRange throws.
            wizard.Steps.RemoveRange(0, wizard.Steps.FindIndex(step => step.Page.Title == title));
            wizard.Show();
            // DoEvents lets the shown form handle its pending messages before the test touches its
            // controls.
            Application.DoEvents();
            return wizard;
        }

        static T Field<T>(SetupWizard wizard, string name) where T : Control
        {
            // Searches the current page's controls recursively; Single throws unless exactly one
            // control has the name.
            return (T)wizard.Controller.CurrentStep.Page.Controls.Find(name, true).Single();
        }

        static string Title(SetupWizard wizard)
        {
            return wizard.Controller.CurrentStep.Page.Title;
        }

        /// <summary>Runs the action, closing each message box it shows; returns their texts.</summary>
        static List<string> Answering(Action action)
        {
            var texts = new List<string>();
            // A WinForms timer ticks on this thread's message loop, and a modal MessageBox runs
            // that loop, so the box is found and closed while action is still blocked inside it.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // ToList copies the matches before any is closed, because closing a form
                    // changes Application.OpenForms; message box forms are recognised as types
                    // nested in MessageBox.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().DeclaringType == typeof(MessageBox)).ToList())
                    {
                        texts.Add((string)MessageText.GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }

        [Fact]
        public void Initialize_builds_the_pages_from_the_setup_configuration()
        {
            using (var wizard = new SetupWizard("--root=" + Root))
            {
                // The engine must list 16 pages indexed 0 to 15 in order, and the array below
                // gives each index's predefined dialog, or null where the page has none.
                List<VmWizardPageInfo> pages = wizard.Engine.GetWizardPagesList();
                Assert.Equal(Enumerable.Range(0, 16), pages.Select(page => page.Index));
                Assert.Equal(new VmPredefinedDialog?[]
                    {
                        VmPredefinedDialog.MaintenancePage, VmPredefinedDialog.PreInstallationPage, VmPredefinedDialog.PreUpgradePage, null, null,
                        VmPredefinedDialog.WelcomePage, null, null, VmPredefinedDialog.ExitPage, null, null, null, null,
                        VmPredefinedDialog.ProgressPage, VmPredefinedDialog.CompletePage, VmPredefinedDialog.MaintenanceForwardPage
                    }, pages.Select(page => page.PredefinedDialog));
                Assert.Equal(new[]
                    {
                        "Provide License", "Select Management Packs", "Cyleno VMware Collector Deployment Type",
                        "Management Servers Resource Pool for Cyleno VMware Monitoring", "Port Selection",
                        "Cyleno Virtualization Extensions Service Credentials", "Cyleno VMware Collector Service Credentials",
                        "Cyleno Virtualization Extensions Information"
                    }, pages.Where(page => page.CustomDialog != null).Select(page => page.CustomDialog.GetWizardPage().Title));
                Assert.Equal(new[] { "VES_PortSelect", "WebServerSettings", "" }, wizard.Engine.GetDialogList()[4].ProductDialogs);
                Assert.Equal(new[] { "", "", "CredUI" }, wizard.Engine.GetDialogList()[6].ProductDialogs);
                Assert.True(wizard.Parameter.SettingsHandler.CheckBoolObject("CustomSetupEnabled"));
            }
        }

        [Fact]
        public void Licence_page_refuses_a_licence_file_through_the_licence_engine()
        {
            using (SetupWizard wizard = Open("Provide License"))
            {
                string file = Path.Combine(Root, "customer.lic");
                // This content is not a usable licence, and the page is expected to stay while
                // storing only the path.
                File.WriteAllText(file, "licence");
                Field<TextBox>(wizard, "tbLicFilePath").Text = file;

                // GotoNext is passed as the action so its message boxes are closed and collected;
                // Last takes the final one in case others came before it.
                List<string> messages = Answering(wizard.Controller.GotoNext);

                Assert.Equal("License file has invalid format or present but cannot be used during product installation.", messages.Last());
                Assert.Equal("Provide License", Title(wizard));
                // The path is kept in EmLicFile although the check failed, while EmLicFileTested
                // and LicEdition stay unset.
                Assert.Equal(file, wizard.Engine.GetPropertyValue("EmLicFile"));
                Assert.Null(wizard.Engine.GetPropertyValue("EmLicFileTested"));
                Assert.Null(wizard.Parameter.SettingsHandler.GetObject("LicEdition"));
            }
        }

        [Fact]
        public void Port_page_refuses_an_empty_and_an_out_of_range_port()
        {
            using (SetupWizard wizard = Open("Port Selection"))
            {
                var servicePort = Field<PortTextBox>(wizard, "tbEMSPortNumber");
                // An empty port and 65536, one past the TCP maximum, both give the same range
                // message and keep the page.
                foreach (string port in new[] { "", "65536" })
                {
                    servicePort.Text = port;
                    Assert.Equal(new[] { "All ports must be in range 1..65535." }, Answering(wizard.Controller.GotoNext));
                    Assert.Equal("Port Selection", Title(wizard));
                }
                // 4430 is refused as a duplicate because it is the UI port, which the checks below
                // read back as UiWebSitePort; EmServerPort stays unset.
                servicePort.Text = "4430";
                Assert.Equal(new[] { "TCP/IP ports used by Cyleno Virtualization Extensions components, have to be unique." }, Answering(wizard.Controller.GotoNext));
                Assert.Null(wizard.Engine.GetPropertyValue("EmServerPort"));

                servicePort.Text = "8085";
                Assert.Empty(Answering(wizard.Controller.GotoNext));
                Assert.Equal("Cyleno Virtualization Extensions Service Credentials", Title(wizard));
                // Once Next passes, the service port is written to both EmServerPort and
                // VicServerPort, and VicServer is the local machine name.
                Assert.Equal("8085", wizard.Engine.GetPropertyValue("EmServerPort"));
                Assert.Equal("4430", wizard.Engine.GetPropertyValue("UiWebSitePort"));
                Assert.Equal(Environment.MachineName, wizard.Engine.GetPropertyValue("VicServer"));
                Assert.Equal("8085", wizard.Engine.GetPropertyValue("VicServerPort"));
            }
        }

        [Fact]
        public void Summary_lists_the_chosen_components_and_ports()
        {
            using (SetupWizard wizard = Open("Port Selection", w =>
                {
                    // Deselects component 1 both in the configuration and in its extension state;
                    // the checks below then expect the UI port box hidden and only the VES port in
                    // the summary.
                    w.Configuration[1] = false;
                    w.Configuration.GetExtensionState(1).IsSelected = false;
                }))
            {
                Assert.False(Field<PortTextBox>(wizard, "tbUIPortNumber").Visible);
                Field<PortTextBox>(wizard, "tbEMSPortNumber").Text = "9000";
                Assert.Empty(Answering(wizard.Controller.GotoNext));

                // Each summary item is turned into its title followed by its comma-joined values.
                Assert.Equal(new[]
                    {
                        "Selected components: Cyleno Virtualization Extensions Service, Cyleno VMware Collector, Hyper-V MP, VMware MP",
                        "VES port 9000"
                    }, wizard.Engine.GetSummaryInfo().Select(item => item.Title + " " + string.Join(", ", item.Values)));
            }
        }

        /// <summary>
        /// The pools are listed when the page is shown, on Refresh and when it is shown again after
        /// Back; each time the default pool is selected and the selected pool's status decides Next.
        /// </summary>
        [Fact]
        public void Resource_pool_page_lists_the_pools_of_the_management_group_each_time()
        {
            using (SetupWizard wizard = Open("Cyleno VMware Collector Deployment Type", w =>
                {
                    // These settings are added before the steps are cut, so that Next on the
                    // deployment-type page leads to the pool page.
                    w.Parameter.SettingsHandler.Add("CollectorState", true);
                    w.Parameter.SettingsHandler.Add("VICAutodeploy", true);
                }))
            {
                // Steps[1] is the pool page, the step after the deployment-type page the wizard
                // now starts on.
                WizardPage page = wizard.Steps[1].Page;
                var grid = (DataGridView)page.Controls.Find("dataGridViewPools", true).Single();
                var refresh = (Button)page.Controls.Find("btnRefresh", true).Single();
                // The page is shown in three ways: Next from the deployment page, Refresh on the
                // page, and Back then Next. Each must list and select the pools again.
                foreach (Action show in new Action[] { wizard.Controller.GotoNext, refresh.PerformClick, () => { wizard.Wizard.BackButton.PerformClick(); wizard.Controller.GotoNext(); } })
                {
                    show();
                    Assert.Equal("Management Servers Resource Pool for Cyleno VMware Monitoring", Title(wizard));
                    // Pumps messages for up to 30 seconds until the grid is visible and Back is
                    // enabled, which the test takes to mean the pools have loaded.
                    for (DateTime end = DateTime.Now.AddSeconds(30); !(grid.Visible && wizard.Wizard.BackButton.Enabled) && DateTime.Now < end; Thread.Sleep(20))
                        Application.DoEvents();

                    Assert.Equal(new[] { "All Management Servers Resource Pool OK", "VES Pool Error" },
                        grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value + " " + row.Cells[1].Value));
                    Assert.Equal(new[] { 0 }, grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index));
                    Assert.True(wizard.Wizard.NextButton.Enabled);
                    grid.ClearSelection();
                    grid.Rows[1].Selected = true;
                    Assert.False(wizard.Wizard.NextButton.Enabled);
                    Assert.True(Field<Panel>(wizard, "panelWarning").Visible);
                    grid.ClearSelection();
                    grid.Rows[0].Selected = true;
                    Assert.True(wizard.Wizard.NextButton.Enabled);
                }

                // With the default pool selected, Next passes without a message and the pool's
                // name is stored in VesResPool.
                Assert.Empty(Answering(wizard.Controller.GotoNext));
                Assert.Equal("All Management Servers Resource Pool", wizard.Engine.GetPropertyValue("VesResPool"));
            }
        }

        [Fact]
        public void Pack_import_installs_the_vmware_packs_and_then_the_collector_pack()
        {
            using (var wizard = new SetupWizard("--root=" + Root))
            {
                var progress = new List<string>();
                // Progress events without text are skipped, and four texts are expected across
                // both install calls.
                ProgressEventFunc record = e => { if (e.Text != null) progress.Add(e.Text); };

                // InstallExtension imports the VMware monitoring pack but not the collector
                // management pack, which PostInstallAction adds afterwards.
                Assert.Empty(Answering(() => wizard.Engine.InstallExtension(record, 2)));
                Assert.Equal(new[] { "9.1.0.0", null }, InstalledVersions("Cyleno.Virt.Extensions.VMware.Monitoring", "Cyleno.Virt.Extensions.VMware.CollectorManagement"));
                Assert.Empty(Answering(() => wizard.Engine.PostInstallAction(record)));
                Assert.Equal(new[] { "9.1.0.0", "9.1.0.0" }, InstalledVersions("Cyleno.Virt.Extensions.VMware.Monitoring", "Cyleno.Virt.Extensions.VMware.CollectorManagement"));
                Assert.Equal(4, progress.Count);
                Assert.True(MpImportManager.GetMpImportFlag());
            }
        }

        [Fact]
        public void Pack_import_refuses_packs_older_than_the_installed_ones()
        {
            using (var wizard = new SetupWizard("--root=" + Root))
            {
                Assert.Equal(new[] { "There are errors with the selected management packs or their dependencies. \nPlease resolve them before installing." },
                    Answering(() => wizard.Engine.InstallExtension(e => { }, 0)));
                Assert.Equal(new[] { "7.2.0.0" }, InstalledVersions("Cyleno.Virt.Extensions.VMware.BaseDiscovery"));
            }
        }

        static string[] InstalledVersions(params string[] packs)
        {
            // A new ManagementGroup per call reads the current packs; SingleOrDefault gives null
            // for a pack that is not installed and throws if a name appears twice.
            using (var group = new ManagementGroup("localhost"))
                return packs.Select(name => group.ManagementPacks.GetManagementPacks().Where(p => p.Name == name).Select(p => p.Version.ToString()).SingleOrDefault()).ToArray();
        }

        [Fact]
        public void Collector_server_page_refuses_an_empty_server_name()
        {
            // In --collector mode the collector pages are built, and the wizard is opened at the
            // server information step.
            using (SetupWizard wizard = Open("Cyleno Virtualization Extensions Information", null, "--collector"))
            {
                var server = Field<TextBox>(wizard, "tbEMName");
                // A single space is not accepted as a server name, so one message box is shown and
                // the page stays.
                server.Text = " ";
                Assert.Single(Answering(wizard.Controller.GotoNext));
                Assert.Equal("Cyleno Virtualization Extensions Information", Title(wizard));

                server.Text = "ves1";
                Assert.Empty(Answering(wizard.Controller.GotoNext));
                // In collector mode a valid name leads straight to Completed.
                Assert.Equal("Completed", Title(wizard));
            }
        }
    }
}
