/*
 * Static logger with a three-state lifecycle: SetupTrace opens the log file and registers an
 * NTraceListener (Initially to Configured), EnableLogging sets the severity threshold and starts
 * the listener (Configured to Enabled), and close releases everything back to Initially. Posts
 * pass through PostInternal or PostInternalOnDemand, which drop messages above the threshold once
 * logging is enabled, write the rest to the listener, and on every 20th post roll the file when it
 * has passed the size limit. A ProcessExit handler flushes the listener when the process ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Cyleno.EMS.Common.Threading;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Common.Logging
{
    public static partial class NTrace
    {
        static NTrace()
        {
            // Subscribed in the static constructor, so Flush runs at process exit once any NTrace
            // member has been touched.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }

        static void OnProcessExit(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribes first so the handler runs once; errors are swallowed since the
                // process is ending anyway.
                AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
                Flush();
            }
            catch (Exception)
            {
            }
        }

        public static void post(int severity, string codeModule, string msg)
        {
            PostInternal(severity, codeModule, msg);
        }

        public static void post(int severity, ITid codeModule, string msg)
        {
            PostInternal(severity, codeModule.ShortName, msg);
        }

        public static void post(int severity, Tid codeModule, string msg)
        {
            PostInternal(severity, codeModule.SName, msg);
        }

        /// <summary>
        /// The delegate is only run after the post passes the filter and a listener exists, so text
        /// for a dropped message is never built.
        /// </summary>
        public static void post(int severity, Tid codeModule, Func<string> msg)
        {
            PostInternalOnDemand(severity, codeModule.SName, msg);
        }

        private static void PostInternalOnDemand(int severity, string codeModule, Func<string> msg)
        {
            // The threshold applies only in the Enabled state, and lower numbers are more severe.
            // With threshold 2 (Warning), traceInfo (3) returns here while traceAlways (0) and
            // traceError (1) go on. Before enabling, every severity reaches the listener if one
            // exists.
            if (IsEnabled() == true && severity > _severityThreshold)
            {
                return;
            }

            if (_objTrace != null)
            {
                // Increment returns the new count, so only the caller that sees 20 runs the size
                // check; the counter goes back to 0 afterwards whether the check succeeds or
                // fails. The listener's buffered mode is on only for the length of the check.
                if (Interlocked.Increment(ref _iteration) == DUMMY_problem)
                {
                    try
                    {
                        _objTrace.BufferedTrace = true;
                        CheckLogSize(DefaultMaximumLogSize);
                        _objTrace.BufferedTrace = false;
                        Interlocked.Exchange(ref _iteration, 0); 
                    }
                    catch (Exception)
                    {
                        _objTrace.BufferedTrace = false;
                        Interlocked.Exchange(ref _iteration, 0);
                    }
                }
                try
                {
                    string msgStr = string.Empty;

                    try
                    {
                        // A throwing delegate still yields a log entry: the exception text
                        // replaces the message.
                        msgStr = msg();
                    }
                    catch(Exception e)
                    {
                        msgStr = e.ToString();
                    }

                    _objTrace.Write(new TraceMessage((Severity)severity, msgStr, codeModule, Thread.CurrentThread.ManagedThreadId, DateTime.Now));
                }
                catch (Exception)
                {                    
                }
            }
        }

        private static void PostInternal(int severity, string codeModule, string msg)
        {
            if (IsEnabled() == true && severity > _severityThreshold)
            {
                return;
            }

            if (_objTrace != null)
            {
                if (Interlocked.Increment(ref _iteration) == DUMMY_problem)
                {
                    try
                    {
                        _objTrace.BufferedTrace = true;
                        CheckLogSize(DefaultMaximumLogSize);
                        _objTrace.BufferedTrace = false;
                        Interlocked.Exchange(ref _iteration, 0);
                    }
                    catch (Exception)
                    {
                        _objTrace.BufferedTrace = false;
                        Interlocked.Exchange(ref _iteration, 0);
                    }
                }
                // Listener failures are swallowed, so a failed write does not throw into the
                // caller.
                try
                {
                    _objTrace.Write(new TraceMessage((Severity)severity, msg, codeModule, Thread.CurrentThread.ManagedThreadId, DateTime.Now));
                }
                catch (Exception)
                {                    
                }
            }
        }

        public static void Error(string codeModule, string msg)
        {
            post(traceError, codeModule, msg);
        }

        public static void Error(Tid codeModule, string msg, params object[] args)
        {
            // String.Format runs before the severity filter, so its cost is paid even for a
            // dropped message.
            post(traceError, codeModule, String.Format(msg, args));
        }

        public static void Error(string codeModule, string msg, params object[] args)
        {
            post(traceError, codeModule, String.Format(msg, args));
        }

        /// <summary>
        /// The exception text follows the message on a new line, at Error severity.
        /// </summary>
        public static void ErrorException(string codeModule, string msg, Exception ex)
        {
            Error(codeModule, msg + NL + ex.ToString());
        }

        public static void Info(string codeModule, string msg)
        {
            post(traceInfo, codeModule, msg);
        }

        public static void Info(string codeModule, string msg, params object[] args)
        {
            Info(codeModule, String.Format(msg, args));
        }

        public static void InfoException(string codeModule, string msg, Exception ex)
        {
            Info(codeModule, msg + NL + ex.ToString());
        }

        public static void Warn(string codeModule, string msg)
        {
            post(traceWarning, codeModule, msg);
        }

        public static void Warn(string codeModule, string msg, params object[] args)
        {
            Warn(codeModule, String.Format(msg, args));
        }

        public static void WarnException(string codeModule, string msg, Exception ex)
        {
            Warn(codeModule, msg + NL + ex.ToString());
        }

        public static void Debug(string codeModule, string msg)
        {
            post(traceVerbose, codeModule, msg);
        }

        public static void Debug(string codeModule, string msg, params object[] args)
        {
            Debug(codeModule, String.Format(msg, args));
        }

        public static void Flush()
        {
            // Flushes only in the Enabled state; a merely Configured logger is not flushed here.
            if (IsEnabled() && _objTrace != null)
            {
                _objTrace.Flush();
            }
        }

        public static void close()
        {
            // Tries Enabled to Initially first; if the returned state is not Initially, it tries
            // again from Configured, so close releases logging from either state.
            int state = _stateSwitcher.Switch(ReleaseLogging, STATE_INITIALLY, STATE_ENABLED);
            if (state != STATE_INITIALLY)
                _stateSwitcher.Switch(ReleaseLogging, STATE_INITIALLY, STATE_CONFIGURED);
        }

        private static void ReleaseLogging()
        {
            // Posted while the listener is still open so the shutdown line reaches the file.
            PostInternal(traceAlways, " --", "Shutting down");

            if (_objTrace != null)
            {
                // Trace.Close flushes and closes the listeners registered with
                // System.Diagnostics.Trace, NTraceListener among them, before the file stream
                // under it is closed.
                Trace.Close();

                _logFile.Close();
                _logFile = null;
                _objTrace = null;
            }
        }

        /// <summary>
        ///  changing of trace level (4: Verbose; 3: Info; 2: Warning; 1: Error)
        /// </summary>
        public static void ChangeTraceLevel(int newTraceLevel)
        {
            // Applies only when the level is valid, differs from the current one and logging is
            // enabled; otherwise nothing changes. Threshold and listener severity are updated
            // together, and the change is posted at traceAlways so it is logged under any
            // threshold: going from 4 to 2 logs "Severity threshold: 2".
            if (newTraceLevel.IsValidSeverity() == true &&
                _severityThreshold != newTraceLevel &&
                IsEnabled() == true)
            {
                Interlocked.Exchange(ref _severityThreshold, newTraceLevel);
                _objTrace.Severity = (Severity)newTraceLevel;

                NTrace.post(traceAlways, " --", "Severity threshold: " + _severityThreshold);
            }
        }

        public static Severity GetCurrentTraceLevel()
        {
            return (Severity)_severityThreshold;
        }

        /// <summary>
        /// without string validation
        /// </summary>
        public static void ChangeTraceLevel(string traceLevelString)
        {
            // Names are compared case-insensitively and mapped to TraceLevel values, which match
            // the trace constants; "Off" gives 0, at which only traceAlways posts pass, and an
            // unknown name falls back to Verbose.
            int traceLevelInt;
            if (String.Compare(traceLevelString, "Verbose", true) == 0)
            {
                traceLevelInt = (int)TraceLevel.Verbose;
            }
            else if (String.Compare(traceLevelString, "Info", true) == 0)
            {
                traceLevelInt = (int)TraceLevel.Info;
            }
            else if (String.Compare(traceLevelString, "Warning", true) == 0)
            {
                traceLevelInt = (int)TraceLevel.Warning;
            }
            else if (String.Compare(traceLevelString, "Error", true) == 0)
            {
                traceLevelInt = (int)TraceLevel.Error;
            }
            else if (String.Compare(traceLevelString, "Off", true) == 0)
            {
                traceLevelInt = (int)TraceLevel.Off;
            }
            else
            {
                traceLevelInt = (int)TraceLevel.Verbose;
            }

            ChangeTraceLevel(traceLevelInt);
        }

        public static void SetupTrace(string appName, string theLogDir, string logFileName)
        {
            // Runs only on the Initially to Configured switch. The file is opened before the
            // listener that writes to it is created, and the threshold starts at Verbose until
            // EnableLogging sets it.
            _stateSwitcher.Switch(() =>
            {
                _appName = appName;
                _logDir = theLogDir;

                CreateLog(logFileName);

                Trace.UseGlobalLock = false;

                _severityThreshold = traceVerbose;
                _objTraceSwitch = new TraceSwitch("traceSwitch", "trace switch");

                _objTrace = new NTraceListener(_logFile, appName);
                Trace.Listeners.Add(_objTrace);
            }, STATE_CONFIGURED, STATE_INITIALLY);
        }

        public static void EnableLogging(string severityStr)
        {
            // Case-insensitive like ChangeTraceLevel(string), but "Off" maps to Severity.Always
            // and unknown names to Verbose.
            Severity severity;
            if (String.Compare(severityStr, "Verbose", true) == 0)
            {
                severity = Severity.Verbose;
            }                
            else if (String.Compare(severityStr, "Info", true) == 0)
            {
                severity = Severity.Info;
            }
            else if (String.Compare(severityStr, "Warning", true) == 0)
            {
                severity = Severity.Warning;
            }
            else if (String.Compare(severityStr, "Error", true) == 0)
            {
                severity = Severity.Error;
            }
            else if (String.Compare(severityStr, "Off", true) == 0)
            {
                severity = Severity.Always;
            }
            else
            {
                severity = Severity.Verbose;
            }

            EnableLogging(severity);
        }

        public static void EnableLogging(Severity severity)
        {
            // Meant to run from Configured; the call throws InvalidOperationException whenever the
            // returned state is not Enabled.
            int state = _stateSwitcher.Switch(() =>
            {
                _severityThreshold = severity.AsInt();

                _objTrace.Severity = severity; 
                _objTrace.StartListening();

            }, STATE_ENABLED, STATE_CONFIGURED);

            if (state != STATE_ENABLED)
            {
                throw new InvalidOperationException();
            }
        }

        // -------------------------
        // Private methods
        // -------------------------

        static bool IsEnabled()
        {
            return STATE_ENABLED == _stateSwitcher.CurrentState;
        }

        static void CreateLog(string logFileName)
        {
            _logName = logFileName;
            // Joined with a backslash: directory logs and name app.log give logs\app.log.
            _pathName = _logDir + "\\" + logFileName;

            try
            {
                _logFile = new FileStream(_pathName, FileMode.Append);
            }
            catch (Exception) // retry only if the directory doesn't exist yet
            {
                // An existing directory means the failure had another cause, so the original
                // exception goes to the caller.
                if (Directory.Exists(_logDir))
                {
                    throw;
                }

                Directory.CreateDirectory(_logDir);
                _logFile = new FileStream(_pathName, FileMode.Create); 
            }
        }

        /// <summary>
        /// Returns true only after rolling the file. Below the limit or with no file open it
        /// returns false; a failure while rolling is logged at traceError and also returns false.
        /// </summary>
        static bool CheckLogSize(int sizeLimit)
        {
            try
            {
                if (_logFile == null)
                    return false;

                if (_logFile.Length < sizeLimit)
                    return false;

                const int MaximumFilesToHold = 7;

                int num = 0;
                int oldestNum = 0;
                DateTime lastModify = DateTime.Now;

                string[] files = Directory.GetFiles(_logDir);
                foreach (string fullPath in files)
                {
                    int index = 0;
                    // The text after the last dot is read as a sequence number; names whose
                    // extension is not an integer, like the live app.log, count as 0 and are
                    // ignored.
                    String seqNumStr = fullPath.Substring(fullPath.LastIndexOf(".") + 1);
                    try
                    {
                        index = Convert.ToInt32(seqNumStr);
                    }
                    catch (Exception)
                    {
                        index = 0;
                    }

                    if (index != 0)
                    {
                        DateTime mod = File.GetLastWriteTime(fullPath);
                        // Tracks the numbered file with the oldest write time, starting from now,
                        // and separately the highest number seen.
                        if (mod < lastModify)
                        {
                            lastModify = mod;
                            oldestNum = index;
                        }
                    }

                    if (index > num)
                    {
                        num = index;
                    }
                }

                // The next number is the highest plus one; past 7 files the oldest file's number
                // is reused. With app.001 to app.007 present, 8 exceeds 7, so the least recently
                // written one is overwritten.
                if (++num > MaximumFilesToHold)
                {
                    num = oldestNum;
                }

                int dotIdx = _pathName.LastIndexOf(".");
                {
                    // Keeps everything before the last dot and adds a three-digit number:
                    // logs\app.log with num 3 becomes logs\app.003.
                    string newFileName = _pathName.Substring(0, dotIdx) + String.Format(".{0:d3}", num);
                    try
                    {
                        _logFile.Close();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        // The target is deleted first because File.Move will not overwrite an
                        // existing file.
                        if (File.Exists(newFileName))
                        {
                            File.Delete(newFileName);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        File.Move(_pathName, newFileName);
                    }
                    catch (Exception)
                    {
                    }
                    // A fresh file is opened under the original name and the listener redirected
                    // to it before the rolled message is posted, so that message lands in the new
                    // file.
                    CreateLog(_logName);
                    _objTrace.Redirect(_logFile);

                    // This nested post sees the counter at 21, not 20, so it does not start
                    // another size check.
                    PostInternal(traceAlways, " --", "Log file rolled, previous log: " + newFileName);
                    return true;
                }
            }
            catch (Exception e)
            {
                PostInternal(traceError, " --", "Cannot roll log file: " + e.ToString());
            }

            return false;
        }

    }
}
