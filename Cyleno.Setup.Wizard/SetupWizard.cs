// The setup wizard host: the program that runs the suite's dialog engine (014 VEDialogEngine) or
// the collector setup's pages (013) in its main window, with its own pages (component selection,
// ready to install with the summary and the installation's progress, completion) in the slots
// that the engine leaves to it. The products' installer sessions are those of the Windows
// Installer stand-in (stubs/WindowsInstaller); it installs no product itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cyleno.Setup.CollectorSetup.Dialogs;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.Common.Util;
using Cyleno.Setup.GaltaZo;

namespace Cyleno.Setup.Wizard
{
    /// <summary>
    /// The constructor builds every step, and OnLoad hands them to the controller. Configuration is
    /// shared by the engine, the host's pages and Install.
    /// </summary>
    public class SetupWizard : Form
    {
        /// <summary>
        /// Names and package files pair by index, which is also the product index the configuration
        /// and the engine use.
        /// </summary>
        public static readonly string[] Products = { "Cyleno Virtualization Extensions Service", "Cyleno Virtualization Extensions UI", "Cyleno VMware Collector" };
        public static readonly string[] Packages = { "VES.msi", "UI.msi", "Collector.msi" };

        /// <summary>
        /// Created once and placed on the progress page, so ShowSummary and Progress update the
        /// same controls.
        /// </summary>
        private readonly Label m_summary = new Label { Location = new Point(24, 70), Size = new Size(490, 150) };
        private readonly ProgressBar m_progressBar = new ProgressBar { Location = new Point(24, 230), Size = new Size(490, 20) };
        private readonly Label m_progressText = new Label { Location = new Point(24, 256), Size = new Size(490, 40) };

        /// <summary>
        /// Options: --upgrade[=installed version], --repair, --modify (the setup mode), --collector (013's pages
        /// instead of the engine's), --root=folder (the setup media: packages, "SCOM MPs").
        /// </summary>
        public SetupWizard(params string[] options)
        {
            Text = "Cyleno Virtualization Extensions Setup";
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(539, 349);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Wizard = new WizardControl { Dock = DockStyle.Fill };
            Controls.Add(Wizard);
            // Only the first --root= counts; a relative folder is made absolute against the
            // current directory before the package paths below are built from RootPath.
            string root = options.Where(o => o != null && o.StartsWith("--root=")).Select(o => o.Substring(7)).FirstOrDefault();
            if (root != null)
                GeneralUtilProvider.RootPath = Path.GetFullPath(root);

            Configuration = new SetupConfiguration(Products, new[]
                {
                    new ExtensionInfo { Id = "HyperVMP", Title = "Hyper-V MP", Description = "Management packs for Hyper-V monitoring." },
                    new ExtensionInfo { Id = "BackupMP", Title = "Backup MP", Description = "Management packs for backup monitoring." },
                    new ExtensionInfo { Id = "VMwareMP", Title = "VMware MP", Description = "Management packs for VMware monitoring." }
                })
                { Repair = options.Contains("--repair"), Modify = options.Contains("--modify") };
            // Any option that starts with --upgrade turns upgrade mode on, but only the form with
            // '=' also gives a version, and every product gets it. "--upgrade=2.1" gives each
            // product Version 2.1, while text that is not a version makes the Version constructor
            // throw.
            string upgrade = options.FirstOrDefault(o => o != null && o.StartsWith("--upgrade"));
            Configuration.Upgrade = upgrade != null;
            // Every product and extension starts selected; the welcome page lets the user clear
            // them.
            for (int i = 0; i < Configuration.ProductCount; i++)
            {
                Configuration[i] = true;
                if (upgrade != null && upgrade.StartsWith("--upgrade="))
                    Configuration.SetRelatedProductVersion(i, new Version(upgrade.Substring(10)));
            }
            for (int i = 0; i < Configuration.ExtensionsCount; i++)
                Configuration.GetExtensionState(i).IsSelected = true;

            // The parameter carries the configuration, the full package paths and the controller
            // to the dialogs, so it must exist before either set of pages is built.
            Controller = new WizardController(this, Wizard);
            Parameter = new VmDialogEngineParameter(Configuration,
                new PackageHandleProvider(Packages.Select(p => Path.Combine(GeneralUtilProvider.RootPath, p)).ToArray()), Controller);
            Steps = new List<WizardStep>();
            // Collector mode skips the engine: Engine stays null, so Page falls back to system
            // colours, and only the two dialogs and a completion page are shown.
            if (options.Contains("--collector"))
            {
                var properties = new VmPropertyHandler();
                // Both dialogs share one property handler instance.
                var dialogs = new List<ICustomDialog> { new CredDialog(Parameter, properties), new EmInfoDialog(Parameter, properties) };
                // No predefined pages are given, only the two custom dialogs.
                Parameter.CustomDialogExecutor.Dialogs = new VmDialogProcessor(dialogs, dialogs.Count, Configuration.ProductCount, new Dictionary<int, VmPredefinedDialog>()).GetDialogList();
                Steps.AddRange(dialogs.Select(Step));
                Steps.Add(new WizardStep { Page = Page("Completed", "The collector setup has the values it needs.") });
                return;
            }

            // The engine is initialized before its dialog and page lists are read, and those lists
            // set the order of the steps.
            Engine = new VEDialogEngine();
            Engine.Initialize(Parameter, Configuration.ProductCount);
            Parameter.CustomDialogExecutor.Dialogs = Engine.GetDialogList();
            foreach (VmWizardPageInfo pageInfo in Engine.GetWizardPagesList())
            {
                // A page with a custom dialog becomes a dialog step; otherwise its predefined slot
                // goes to HostStep, and slots it returns null for are skipped.
                WizardStep step = pageInfo.CustomDialog != null ? Step(pageInfo.CustomDialog) : HostStep(pageInfo.PredefinedDialog.Value);
                if (step != null)
                    Steps.Add(step);
            }
        }

        public WizardControl Wizard { get; private set; }
        public SetupConfiguration Configuration { get; private set; }
        public WizardController Controller { get; private set; }
        public VmDialogEngineParameter Parameter { get; private set; }
        public VEDialogEngine Engine { get; private set; }
        public List<WizardStep> Steps { get; private set; }

        /// <summary>
        /// The steps start only after the form has loaded and scaled, so the first page appears at
        /// the final size.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            PerformAutoScale();
            Controller.Start(Steps);
        }

        /// <summary>
        /// Wraps Enter so that it first writes the page title to the console; the old delegate is
        /// captured before the replacement, so calling it does not recurse.
        /// </summary>
        private static WizardStep Step(ICustomDialog dialog)
        {
            WizardStep step = WizardStep.Of(dialog);
            Action enter = step.Enter;
            step.Enter = () => { Console.WriteLine("Page: " + step.Page.Title); enter(); };
            return step;
        }

        /// <summary>
        /// The host's page for a slot; null for the pages of modes that this host does not run
        /// (maintenance, prerequisites) and for the exit page, which is not on the way forward.
        /// </summary>
        private WizardStep HostStep(VmPredefinedDialog dialog)
        {
            // Fetched once per slot; null means the engine has no check, and that counts as
            // passing.
            ExternalDialogCheckDelegate check = Engine.GetExternalCheckAction(dialog);
            switch (dialog)
            {
                case VmPredefinedDialog.PreUpgradePage:
                    // Shown only in upgrade mode; leaving it runs the engine's check.
                    return new WizardStep { Page = Page("Upgrade", "Setup will upgrade the installed components."), IsEnabled = () => Configuration.Upgrade, IsValid = () => check == null || check() };
                case VmPredefinedDialog.WelcomePage:
                    return WelcomeStep(check);
                case VmPredefinedDialog.ProgressPage:
                    WizardPage progressPage = Page("Ready to Install", "Setup is ready to install the components below. Click Next to install.");
                    progressPage.Controls.AddRange(new Control[] { m_summary, m_progressBar, m_progressText });
                    // Entering fills the summary, and Install is the page's validation, so the
                    // installation runs when the user leaves this page with Next.
                    return new WizardStep { Page = progressPage, Enter = ShowSummary, IsValid = Install };
                case VmPredefinedDialog.CompletePage:
                    return new WizardStep { Page = Page("Completed", "Setup has finished.") };
            }
            return null;
        }

        private WizardStep WelcomeStep(ExternalDialogCheckDelegate check)
        {
            WizardPage page = Page("Welcome", "Select the components to install.");
            var boxes = new List<CheckBox>();
            // Rebuilt on each entry so that returning shows the configuration's current selection
            // and visibility; the old boxes are removed first so they do not pile up.
            Action enter = () =>
            {
                foreach (CheckBox box in boxes)
                    page.Controls.Remove(box);
                boxes.Clear();
                for (int i = 0; i < Configuration.ProductCount; i++)
                    boxes.Add(new CheckBox { Text = Configuration.GetProductDisplayName(i), Checked = Configuration[i], Tag = i });
                for (int i = 0; i < Configuration.ExtensionsCount; i++)
                    if (Configuration.GetExtensionState(i).IsVisible)
                        boxes.Add(new CheckBox { Text = Configuration.GetExtensionInfo(i).Title, Checked = Configuration.GetExtensionState(i).IsSelected, Tag = -1 - i });
                for (int i = 0; i < boxes.Count; i++)
                {
                    boxes[i].Bounds = new Rectangle(24, 70 + 26 * i, 480, 24);
                    page.Controls.Add(boxes[i]);
                }
            };
            // Writes every box back before the engine's check runs, so the check sees the new
            // selection; -1 - index undoes the extension tag, turning -3 back into 2.
            Func<bool> valid = () =>
            {
                foreach (CheckBox box in boxes)
                {
                    int index = (int)box.Tag;
                    if (index >= 0)
                        Configuration[index] = box.Checked;
                    else
                        Configuration.GetExtensionState(-1 - index).IsSelected = box.Checked;
                }
                return check == null || check();
            };
            return new WizardStep { Page = page, Enter = enter, IsValid = valid };
        }

        private void ShowSummary()
        {
            // One line per summary item: its title, a space, then its values joined by commas.
            m_summary.Text = string.Join(Environment.NewLine, Engine.GetSummaryInfo().Select(item => item.Title + " " + string.Join(", ", item.Values)));
            Console.WriteLine("Summary:" + Environment.NewLine + m_summary.Text);
        }

        /// <summary>
        /// The installation's steps of the engine: each selected extension, the step after them,
        /// then each installed product.
        /// </summary>
        private bool Install()
        {
            // Next is turned off before the engine's steps start.
            Controller.SetNextButtonState(false);
            for (int i = 0; i < Configuration.ExtensionsCount; i++)
                if (Configuration.GetExtensionState(i).IsSelected)
                    Engine.InstallExtension(Progress, i);
            Engine.PostInstallAction(Progress);
            for (int i = 0; i < Configuration.ProductCount; i++)
                if (Configuration[i])
                    Engine.ProductInstalledAction(i);
            Engine.CompleteAction();
            // Always true, so the wizard moves on once the engine calls return.
            return true;
        }

        private void Progress(ProgressEvent progressEvent)
        {
            // A style change only sets the bar's style; any other event sets the text and, unless
            // its percentage is disabled, the bar's value.
            if ((progressEvent.Flags & ProgressEvent.ProgressEventFlags.ChangeStyle) != 0)
                m_progressBar.Style = progressEvent.Style;
            else
            {
                m_progressText.Text = progressEvent.Text;
                if ((progressEvent.Flags & ProgressEvent.ProgressEventFlags.DisablePercentValue) == 0)
                    m_progressBar.Value = progressEvent.PercentValue;
                Console.WriteLine("Progress: " + progressEvent.Text);
            }
            // Processes pending window messages so the form repaints while the installation runs
            // on this thread.
            Application.DoEvents();
        }

        private WizardPage Page(string title, string description)
        {
            // Without an engine, as in collector mode, page headers use the system window colours.
            WizardPagePallete pallete = Engine == null ? new WizardPagePallete { HeaderBackground = SystemColors.Window, HeaderForeground = SystemColors.WindowText } : Engine.GetPagePallete();
            return new WizardPage { Title = title, Description = description, HeaderColor = pallete.HeaderBackground, HeaderFontColor = pallete.HeaderForeground };
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Trace output also goes to the console, next to the pages' console lines.
            Trace.Listeners.Add(new ConsoleTraceListener());
            Application.EnableVisualStyles();
            // Exceptions on the UI thread are shown in a message box instead of ending the
            // program.
            Application.ThreadException += (sender, e) => MessageBox.Show(e.Exception.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Application.Run(new SetupWizard(args));
        }
    }
}
