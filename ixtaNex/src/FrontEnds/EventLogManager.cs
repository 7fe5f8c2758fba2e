/*
 * Creates, removes and writes to Windows event logs. register creates the CYLENO_SOURCE source in
 * LANDARIA_LOG and one source per entry of Event.messageGroups in CYLENO_VMWARE_LOG, and for each
 * points the source's EventMessageFile registry value at the message DLL in the branding working
 * directory; unRegister clears those logs, deletes the sources and removes registry keys. post
 * writes one event whose entry type mapSeverity picks from the event's cid and severity text.
 * Every EventLog is opened per call and closed in a finally block, and each source is handled in
 * its own try, so one failure is logged and the rest go on.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ixtaNex.FrontEnds
{
    public class EventLogManager
    {
        private const string TID = "ELM";

        public const string CYLENO_SOURCE = "CylenoSource";
        public const string LANDARIA_LOG = "LandaRia";
        public const string CYLENO_VMWARE_LOG = "Cyleno VMware";

        /// <summary>
        /// Joined to the branding working directory to form the EventMessageFile path.
        /// </summary>
        private const string DLLNAME = "collectorLogMsgs.dll";

        public EventLogManager()
        {
        }

        public bool isRegistered(string Source)
        {
            return EventLog.SourceExists(Source);
        }

        /// <remarks>this method will be used in setup to register EventLogSources
        /// to write Windows Eventlogs.</remarks>
        public void register()
        {
            register(CYLENO_SOURCE, LANDARIA_LOG);
            // register all known vmware message groups
            foreach (string vmg in Event.messageGroups)
            {
                register(vmg, CYLENO_VMWARE_LOG);
            }
        }

        private void register(string Source, string Log)
        {
            try
            {

                // The source is created and its log tuned only when the source is new, but the
                // registry step below runs every time, so calling register again rewrites a stale
                // DLL path.
                if (isRegistered(Source) == false)
                {
                    EventLog.CreateEventSource(Source, Log);

                    EventLog log = null;

                    try
                    {
                        log = openEventLog(Log);
                        // Once the log is full, older entries are overwritten; 10 is the
                        // retention-days argument of that call.
                        log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 10);

                        // Only grows the log: a log already larger than 20480 KB keeps its size.
                        if (log.MaximumKilobytes < 20480)
                        {
                            log.MaximumKilobytes = 20480;
                        }
                    }
                    catch (Exception e) //No Catch by intention
                    {
                    }
                    finally
                    {
                        if (log != null)
                        {
                            log.Close();
                        }
                    }
                }

                // Builds SYSTEM\CurrentControlSet\Services\Eventlog\Log\Source under HKLM, with
                // Log and Source replaced by the arguments.
                string regPath = "SYSTEM\\CurrentControlSet\\Services\\Eventlog\\";
                regPath += (Log);
                regPath += "\\" + Source;

                string workingDirPath = Branding.getInstance().getWorkingDirectory();
                string dllPath = Path.Combine(workingDirPath, DLLNAME);

                RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(regPath);
                string eventEntry = (string)registryKey.GetValue("EventMessageFile");

                // Written only when the stored path is missing or differs from dllPath, so an
                // unchanged path is left alone.
                if (eventEntry == null || eventEntry != dllPath)
                    registryKey.SetValue("EventMessageFile", (object)dllPath);


            }
            catch (Exception e)
            {
                // Any failure, from creating the source to the registry write, ends work on this
                // source only; the caller's loop goes on with the next one.
                NTrace.error("EM100", TID, "register failed, " + NTrace.getMessage(e));
            }
        }

        public void unRegister()
        {
            unRegister(CYLENO_SOURCE, LANDARIA_LOG);

            // unregister all known vmware message groups
            foreach (string vmg in Event.messageGroups)
            {
                unRegister(vmg, CYLENO_VMWARE_LOG);
            }
        }

        //
        // unRegister
        //
        private void unRegister(string Source, string Log)
        {
            // When the source is absent nothing is done, registry keys included.
            if (isRegistered(Source) == false)
            {
                return;
            }

            try
            {
                EventLog log = null;

                try
                {
                    log = openEventLog(Log);
                    // Clear removes every entry in the whole log, not just this source's, and it
                    // runs again for each message group sharing CYLENO_VMWARE_LOG.
                    log.Clear();
                }
                catch (Exception e) //No Catch by intention
                {
                }
                finally
                {
                    if (log != null)
                    {
                        log.Close();
                    }

                    // Placed in the finally so the source is deleted even when opening or clearing
                    // the log threw; an exception here goes to the outer catch.
                    EventLog.DeleteEventSource(Source);
                }

                RegistryKey rk = null;

                try
                {
                    string regPath = "SYSTEM\\CurrentControlSet\\Services\\Eventlog\\";
                    regPath += (Log);

                    // Opened read-only and used only to test that the log's key exists; the
                    // deletes go through Registry.LocalMachine.
                    rk = Registry.LocalMachine.OpenSubKey(regPath);

                    if (rk != null)
                    {
                        // Removes a subkey named after the log, not after Source, then the log's
                        // own key; any exception is dropped by the empty catch.
                        Registry.LocalMachine.DeleteSubKey(regPath + "\\" + Log); //Eventlog\\Collector\\Collector
                        Registry.LocalMachine.DeleteSubKey(regPath);//Eventlog\\Collector
                    }

                }
                catch (Exception e) //No Catch by intention
                {
                }
                finally
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.error("EM110", TID, "unRegister failed, " + NTrace.getMessage(e));
            }
        }

        /// <remarks>this method will be used in the runtime of a service to write
        /// eventlogs.</remarks>
        public void post(string eventLog, Event evt, String[] parms)
        {
            // parms[10] is read before the try, so parms needs at least 11 entries or the
            // IndexOutOfRangeException reaches the caller.
            NTrace.post(3, TID, "post: " + evt.eventId + " [" + evt.severityText + "]: " + parms[10]);

            // evt.cid is the instance id, which selects the message in the registered message
            // file; the category is 0.
            EventInstance instance = new EventInstance(evt.cid, 0);
            instance.EntryType = mapSeverity(evt.cid, evt.severityText);

            EventLog log = null;

            try
            {
                log = openEventLog(eventLog);
                // Writing under evt.eventSource needs that source to be registered, as register
                // does.
                log.Source = evt.eventSource;
                log.WriteEvent(instance, parms);
            }
            catch (Exception e)
            {
                NTrace.error("EM120", TID, "post failed, " + NTrace.getMessage(e));
            }
            finally
            {
                if (log != null)
                {
                    log.Close();
                }
            }
        }

        private EventLog openEventLog(String evt)
        {
            return (new EventLog(evt));
        }

        /// <summary>
        /// Maps the severity to event log entry type.
        /// </summary>
        private EventLogEntryType mapSeverity(int cid, String severity)
        {
            // Lower-casing makes the match case-insensitive, e.g. "Major" matches "major".
            severity = severity.ToLower();
            // cid picks the table: under 200, exactly 900, or anything else. E.g. cid 150 with
            // "minor" gives Warning, cid 900 with "sls_notice" gives Warning, cid 300 with "user"
            // gives Warning.
            if (cid < 200)
            {
                if (severity == "normal")
                {
                    return EventLogEntryType.Information;
                }
                else if (severity == "warning")
                {
                    return EventLogEntryType.Warning;
                }
                else if (severity == "minor")
                {
                    return EventLogEntryType.Warning;
                }
                else if (severity == "major")
                {
                    return EventLogEntryType.Error;
                }
                else
                {
                    // Severities not listed fall back to Error in each of the three tables.
                    return EventLogEntryType.Error;
                }
            }
            else if (cid == 900)
            {
                if (severity == "sls_informational" || severity == "sls_debug")
                {
                    return EventLogEntryType.Information;
                }
                else if (severity == "sls_notice")
                {
                    return EventLogEntryType.Warning;
                }
                else if (severity == "sls_warning")
                {
                    return EventLogEntryType.Warning;
                }
                else if (severity == "sls_error")
                {
                    return EventLogEntryType.Error;
                }
                else if (severity == "sls_critical" || severity == "sls_alert")
                {
                    return EventLogEntryType.Error;
                }
                else if (severity == "sls_emergency")
                {
                    return EventLogEntryType.Error;
                }
                else
                {
                    return EventLogEntryType.Error;
                }
            }
            else
            {
                if (severity == "verbose")
                {
                    return EventLogEntryType.Information;
                }
                else if (severity == "info")
                {
                    return EventLogEntryType.Information;
                }
                else if (severity == "user")
                {
                    return EventLogEntryType.Warning;
                }
                else if (severity == "warning")
                {
                    return EventLogEntryType.Warning;
                }
                else if (severity == "error")
                {
                    return EventLogEntryType.Error;
                }
                else
                {
                    return EventLogEntryType.Error;
                }
            }
        }
    }
}
