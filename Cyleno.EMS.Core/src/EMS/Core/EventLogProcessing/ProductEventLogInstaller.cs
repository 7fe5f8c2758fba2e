/*
 * Registers the product's event log and event source during installation. The constructor sets up
 * an inner EventLogInstaller with log name, source and message resource file, then adds it to
 * Installers. On the first Install, Uninstall or Rollback, the context parameters LogName,
 * LogSource and InstallPath may replace those values. After the inner installer commits,
 * ConfigureLog sets the size and overflow policy of the existing log.
 */
namespace Cyleno.EMS.Core.EventLogProcessing
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using Cyleno.EMS.Common.Utils;
    using Cyleno.EMS.Core.Config;
    using Cyleno.EMS.Core.Helpers;

    /// <summary>
    /// Setup utility for registration of Cyleno Event Log in the Server System
    /// </summary>
    [RunInstaller(true)]
    public sealed class ProductEventLogInstaller : Installer
    {
        #region Protected fields
        private EventLogInstaller m_logInstaller;
        private string m_logName;
        private bool m_initialized;
        #endregion

        /// <summary>
        /// The default constructor uses the same text for the source and the log.
        /// </summary>
        public ProductEventLogInstaller()
            : this("Cyleno Virtualization Extensions",
                   "Cyleno Virtualization Extensions")
        {
        }

        internal ProductEventLogInstaller(string logSource, string logName)
            : base()
        {
            Assert.ArgumentNotNullOrEmpty(logName, "logName");
            Assert.ArgumentNotNullOrEmpty(logSource, "logSource");
            // Create Instance of the EventLogInstaller 
            m_logInstaller = new EventLogInstaller();
            // Save log parameter
            m_logName = logName;
            // Setting Log name 
            m_logInstaller.Log = logName;
            // Setting Log Source 
            // NOTE: It also will be the name of Event Source
            m_logInstaller.Source = logSource;
            // Setting Resource Path 
            m_logInstaller.MessageResourceFile = Path.GetFullPath("ralvovelLogMsgs.dll");
            // Add customization
            m_logInstaller.Committed += ConfigureLog;
            // Add our Installer to collection
            Installers.Add(m_logInstaller);
        }

        #region Installer implementation
        public override void Install(IDictionary stateSaver)
        {
            // Context is read here rather than in the constructor because its parameters are set
            // before an action runs; the flag limits this to one read per instance.
            if (!m_initialized)
            {
                InitFromContext();
                m_initialized = true;
            }
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            if (!m_initialized)
            {
                InitFromContext();
                m_initialized = true;
            }
            base.Uninstall(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            if (!m_initialized)
            {
                InitFromContext();
                m_initialized = true;
            }
            base.Rollback(savedState);
        }

        public string ContextGetParameter(string name)
        {
            // Context.Parameters is a StringDictionary, so the lookup ignores case; an absent
            // parameter gives null, which InitFromContext treats as keeping the current value.
            if (Context.Parameters.ContainsKey(name))
                return Context.Parameters[name];
            return null;
        }

        public override string HelpText
        {
            get
            {
                return base.HelpText;
            }
        }
        #endregion

        private void InitFromContext()
        {
            if (Context != null)
            {
                // Each parameter is optional; for example, with only InstallPath=X given, log name
                // and source stay and the message file becomes X\ralvovelLogMsgs.dll.
                m_logName = ContextGetParameter("LogName") ?? m_logInstaller.Log;
                // m_logName is kept in step with the inner installer's Log because ConfigureLog
                // looks up the log by m_logName.
                m_logInstaller.Log = m_logName;
                m_logInstaller.Source = ContextGetParameter("LogSource") ?? m_logInstaller.Source;
                m_logInstaller.MessageResourceFile = 
                    Path.Combine(ContextGetParameter("InstallPath") ?? Environment.CurrentDirectory,
                                 "ralvovelLogMsgs.dll");
            }
        }

        private void ConfigureLog(object sender, InstallEventArgs e)
        {
            string logName = this.m_logName;
            InstallContext context = this.Context;
            context.LogMessage("Configure Log...");
            if (EventLog.Exists(logName))
            {
                using (EventLog log = new EventLog(logName))
                {
                    // 20480 KB is 20 MB; OverwriteAsNeeded lets new entries replace the oldest
                    // once the log is full.
                    int maximumKilobytes = 20480;
                    int daysToRetain = 1;
                    OverflowAction action = OverflowAction.OverwriteAsNeeded;

                    context.LogMessage(string.Format(" MaximumKilobytes = {0}", maximumKilobytes));
                    context.LogMessage(string.Format(" OverflowAction   = {0}, retentionDays = {1}", action, daysToRetain));

                    log.MaximumKilobytes = maximumKilobytes;
                    log.ModifyOverflowPolicy(action, daysToRetain);
                }
            }
        }

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            // Detaches the Committed handler that the constructor attached.
            m_logInstaller.Committed -= ConfigureLog;
            base.Dispose(disposing);
        }
        #endregion
    }
}
