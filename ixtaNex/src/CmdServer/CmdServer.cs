/*
 * Runs a named-pipe command server that lets local clients trigger operations on virtual machines,
 * hosts and vApps found in the collector's current topology. Collectors feed it through
 * assignTarget and assignTopology. Each accepted connection copies those 'next' values into the
 * working fields, reads one CmdPacket, and then either starts an asynchronous datastore browse or
 * queues processTask on the thread pool. processTask maps the command name through parseTable to a
 * numeric code and hands it to a handler. The handler finds the node with findServiceId or
 * findName, opens a VimClient connection to the owning target, runs the call, polls any returned
 * task with waitForTaskCompletion and disconnects. Progress goes back as STATE_SEG packets and
 * outcomes as STATE_IDLE or STATE_ERROR packets, while settings changes and shutdown start or stop
 * the server and publish or clear its pipe name in the registry.
 */
using ixtaNex.Collectors;
using ixtaNex.CmdServer.Tasks;
using ixtaNex.Ipc;
using ixtaNex.Ipc.NamedPipeImpl;
using ixtaNex.Listeners;
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace ixtaNex.CmdServer
{
    /// <summary>
    /// There is one shared instance, created lazily by getInstance. The constructor registers it
    /// for shutdown notification (passing the value 5) and for settings changes. Shutdown therefore
    /// ends in stopServer, and toggling the CmdServer setting starts or stops the pipe server.
    /// </summary>
    public class CmdServer : ShutdownListener, SettingsListener
    {
        /// <summary>
        /// This pipe name is used to create the NamedPipeIpcServer and is also written under
        /// IpcServerName in the Collector registry section. It stays there while the server runs
        /// and is replaced by an empty string on stop.
        /// </summary>
        internal const string IPC_SERVER_NAME = "CylenoZentariaCollectorIpc";
        public const string IPC_SERVER_NAME_REG_KEY = "IpcServerName";
        private const string IPC_SERVER_MAX_CLIENTS_REG_KEY = "IpcServerMaxClients";

        /// <summary>
        /// Registry value read by startServer and applied to
        /// TaskEnumProcessScheduler.IterationTimeoutMs; values below 1000 are only traced and not
        /// applied.
        /// </summary>
        private const string IPC_SERVER_ASYNC_ENUM_INTERVAL_REG_KEY = "IpcServerTaskAsyncIntervalGreaterThan1000";

        // maximum number of connections for named pipe server, for more details see MSDN NamedPipeServerStream constructor parameter MaxNumberOfServerInstances
        private const int DEFAULT_MAX_CLIENTS_REG_KEY = 20;
        /// <summary>
        /// Trace source tag passed to every NTrace call in this class.
        /// </summary>
        const string TID = "CMDSR";
        const string NL = "\r\n";
        /// <summary>
        /// A client may put this prefix in front of a node id. findServiceId accepts ids with or
        /// without it, and doVAppTask strips it before building its vApp tasks.
        /// </summary>
        private const string SOLUTION_ID_PREFIX = "VMSPI:";

        /// <summary>
        /// Creation happens under the static _lock, so it runs once even when several threads call
        /// at the same moment, and every later call returns the same object.
        /// </summary>
        public static CmdServer getInstance()
        {
            lock (_lock)
            {
                if (_inst == null)
                {
                    _inst = new CmdServer();
                }
                return _inst;
            }
        }

        /// <summary>
        /// Separator for the comma-separated file and folder exclusion filter arguments of the
        /// scandatastore command.
        /// </summary>
        private readonly char[] CommaSplitToken = new char[] { ',' };

        /// <summary>
        /// Last numeric suffix handed out by findNextName. The value -1 means no deploy has
        /// happened yet, so the next call first scans the topology for existing names before
        /// numbering.
        /// </summary>
        private int _lastDeploy = -1;
        /// <summary>
        /// Only the 'next' tables are created here. The working _targets, _targetTypes and _topo
        /// stay unset until the first client connects and ClientConnectedHandler copies the 'next'
        /// references over.
        /// </summary>
        private CmdServer() :
            base()
        {
            _nextTargets = new Hashtable();
            _nextTargetTypes = new Hashtable();

            _topo = null;
            _nextTopo = null;

            // The constructor does not start the pipe server. startServer runs only when called
            // directly or when onSettingsChange sees the CmdServer flag switch on.
            Notify.addShutdownListener("CmdServer", this, 5);
            Notify.addSettingsListener("CmdServer", this);
        }

        //valid cmds
        public static string[,] parseTable = new string[,]{
          {"status", "-1"},
          {"powerOnVM", "-2"},
          {"deployVM", "-3"},
          {"validateMigration", "-4"},
          {"migrateVM", "-5"},
          {"powerOffVM", "0"},
          {"rebootGuest", "1"},
          {"removeAllSnapshots", "2"},
          {"resetGuestInformation", "3"},
          {"resetVM", "4"},
          {"revertToCurrentSnapshot", "5"},
          {"shutdownGuest", "6"},
          {"standbyGuest", "7"},
          {"suspendVM", "8"},
          {"unmountToolsInstaller", "9"},
          {"enterMaintenanceMode", "20"},
          {"exitMaintenanceMode", "21"},
          {"powerOnvApp", "22"},
          {"powerOffvApp", "23"},
          {"topologyResend", "24"}
        };

        private static CmdServer _inst = null;
        /// <summary>
        /// Guards singleton creation and also the writes to the 'next' fields made by assignTarget
        /// and assignTopology.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Serialises stopServer, so a settings-driven stop and a shutdown-driven stop stop and
        /// clear the IPC server one at a time.
        /// </summary>
        private object _lockWhileShutDown = new object();

        /// <summary>
        /// Set on entry to stopServer and cleared again inside its locked section before it
        /// returns.
        /// </summary>
        protected bool _stopping;

        /// <summary>
        /// Null means not started or already stopped. startServer creates it only when null,
        /// stopServer stops and clears it, and onSettingsChange uses null as "not running".
        /// </summary>
        private IpcServer _ipcServer;

        // 'actual' variables, valid while cmd server running
        private Hashtable _targets;
        /// <summary>
        /// Keyed like _targets by target hostname. The values are the type strings given to
        /// assignTarget, which findName requires to be VC:api2 or ESX:api2.
        /// </summary>
        private Hashtable _targetTypes;
        /// <summary>
        /// Topology searched by every lookup. While it is null, findServiceId and findName throw,
        /// and doStatus reports the topology as not available.
        /// </summary>
        private Topology _topo;

        // 'next' variables, set by CylenoVC Collector for a pending resync whenever there is a new topology from a target
        private Hashtable _nextTargets;
        /// <summary>
        /// Like _nextTargets, this table is created once in the constructor and never replaced.
        /// After the first connection, _targetTypes refers to the same instance and sees later
        /// assignTarget calls at once.
        /// </summary>
        private Hashtable _nextTargetTypes;
        /// <summary>
        /// Replaced as a whole by assignTopology; it reaches _topo only when the next client
        /// connects.
        /// </summary>
        private Topology _nextTopo;

        // SettingsListener method        
        void SettingsListener.onSettingsChange()
        {
            // Compares the current running state with the CmdServer flag under
            // Collector/GlobalSettings, which defaults to true. It acts only when the two differ,
            // so repeated notifications with an unchanged flag do nothing.
            RegistryAccess reg = RegistryAccess.getInstance();
            bool dflt = true;
            bool wasRunning = (_ipcServer != null);
            bool isRunning = reg.getBoolean("Collector/GlobalSettings", "CmdServer", dflt);

            if (wasRunning != isRunning)
            {
                if (isRunning)
                {
                    startServer();
                }
                else
                {
                    stopServer();
                }
            }
        }

        /// <summary>
        /// Records or replaces the target under its hostname. Later lookups in findServiceId and
        /// findName succeed only when a top-level topology node's target property equals this
        /// hostname.
        /// </summary>
        public void assignTarget(Target t, String targetType)
        {
            lock (_lock)
            {
                NTrace.post(3, TID, "assignTarget: hostname=" + t.hostname);

                _nextTargets[t.hostname] = t;
                _nextTargetTypes[t.hostname] = targetType;
            }
        }

        /// <summary>
        /// Only stores the topology. ClientConnectedHandler copies it into _topo when the next
        /// client connects, so commands use it from that connection onward.
        /// </summary>
        public void assignTopology(Topology topo)
        {
            lock (_lock)
            {
                _nextTopo = topo;
            }
        }

        /// <summary>
        /// If the server is already running, only the trace line runs. Otherwise the steps go in
        /// order: apply the scheduler interval, publish the pipe name in the registry, then create
        /// the server with the configured client limit and start it with ClientConnectedHandler as
        /// the per-connection callback.
        /// </summary>
        public void startServer()
        {
            if (_ipcServer == null)
            {
                RegistryAccess reg = RegistryAccess.getInstance();

                //first set task async enum interval after get a new value, otherwise if error while starting ipc the value will not be set
                int asyncTaskInterval = reg.getInt("Collector", IPC_SERVER_ASYNC_ENUM_INTERVAL_REG_KEY, 5000);
                // Examples: a stored 3000 sets the interval to 3000; a stored 500 is only traced,
                // and the scheduler keeps the interval it already had; with no stored value the
                // default 5000 is applied.
                if (asyncTaskInterval >= 1000)
                    TaskEnumProcessScheduler.IterationTimeoutMs = asyncTaskInterval;
                else
                    NTrace.post(2, TID, String.Format($"{IPC_SERVER_ASYNC_ENUM_INTERVAL_REG_KEY} invalid value: {asyncTaskInterval}. Set default."));

                reg.setString("Collector", IPC_SERVER_NAME_REG_KEY, IPC_SERVER_NAME);

                // Upper bound on simultaneous pipe connections passed to NamedPipeIpcServer; it is
                // 20 when the registry has no value.
                int ipcServerMaxClients = reg.getInt("Collector", IPC_SERVER_MAX_CLIENTS_REG_KEY, DEFAULT_MAX_CLIENTS_REG_KEY);

                NTrace.post(3, TID, $"Starting cmd server. Max support simultaneously connections {ipcServerMaxClients}");
                _ipcServer = new NamedPipeIpcServer(IPC_SERVER_NAME, ipcServerMaxClients);
                _ipcServer.Start(ClientConnectedHandler);
            }
            NTrace.post(0, TID, "startServer:  cmdPort=" + IPC_SERVER_NAME);
        }

        /// <summary>
        /// Can be called when no server exists. The stop step is then skipped, but the registry
        /// name is still cleared and the trace lines still run.
        /// </summary>
        public void stopServer()
        {
            NTrace.post(3, TID, "stopServer beginning");

            _stopping = true;

            lock (_lockWhileShutDown)
            {
                if (_ipcServer != null)
                {
                    _ipcServer.Stop();
                    _ipcServer = null;
                }

                //make the game play again for future, this made manually for not manage heavy _stopping flags through all methods
                _stopping = false;

                RegistryAccess reg = RegistryAccess.getInstance();
                // Clears the published pipe name, so IpcServerName reads as an empty string while
                // the server is down.
                if (reg != null) { reg.setString("Collector", IPC_SERVER_NAME_REG_KEY, string.Empty); }

                NTrace.post(3, TID, "stopServer done");
            }
            
        }


        /// <summary>
        /// Called by the pipe server for each accepted connection. It first promotes the pending
        /// topology and tables to the working fields, then reads exactly one command packet before
        /// deciding where the work runs.
        /// </summary>
        private void ClientConnectedHandler(IpcPipe pipe)
        {
            // Because this runs on every connection, a topology assigned since the previous
            // command is used from this command on. The target tables are the same instances each
            // time; only the topology reference can change.
            _topo = _nextTopo;
            _targets = _nextTargets;
            _targetTypes = _nextTargetTypes;

            // The packet is read on the calling thread. Only after the command name is known is
            // the work handed off, which lets the scandatastore check run before anything is
            // queued.
            CmdPacket cmd = CmdPacket.receiveCmd(pipe);
            string cmdStr = cmd.args[0];

            //To prevent connect timeout in command line utilities async ScanDatastore task
            if (string.Equals("scandatastore", cmdStr.ToLower()))
            {
                // This path returns without closing the pipe. ScanDatastoreTask closes it on its
                // error branches; otherwise the started browse task keeps the pipe to send its
                // result.
                ScanDatastoreTask(pipe, cmd);
                return;
            }
           
            // Every other command runs on a thread-pool thread. The finally block closes the pipe
            // once processTask returns or throws, so a handler must send all its packets before it
            // returns.
            ThreadPool.QueueUserWorkItem(s => {
  
                            try
                            {
                                processTask(pipe, cmd);
                            }
                            catch (Exception e)
                            {
                            // Only exceptions thrown while processTask is already reporting an
                            // error reach here, for example when sending the error packet itself
                            // fails; they are traced and not sent.
                            NTrace.error("CS100", TID, $"Receive or process failed from pipe {IPC_SERVER_NAME}, " + NTrace.getMessage(e));
                            }
                            finally
                            {
                            if (pipe != null)
                                pipe.Close();
                            }
                        });        
        }


        /// <summary>
        /// Argument layout: args[1] is the datastore service id. The optional args[2] and args[3]
        /// are comma-separated file-name and folder exclusion filters. The optional args[4] is the
        /// sort option string, which falls back to S-N+ when missing or empty.
        /// </summary>
        private void ScanDatastoreTask(IpcPipe pipe, CmdPacket cmd)
        {
            var serviceId = cmd.args[1];

            var filenameExclusionFilters = cmd.args.Length >= 3 ? cmd.args[2] : string.Empty;
            // Example: ' *.log, ,tmp ' splits into ' *.log', ' ' and 'tmp '. The blank entry is
            // dropped and spaces are trimmed, giving '*.log' and 'tmp'. Only space characters are
            // trimmed, so other leading or trailing whitespace stays.
            string[] fileExcludeFilterItems = filenameExclusionFilters.Split(CommaSplitToken, StringSplitOptions.RemoveEmptyEntries)
                                .Where(e => !string.IsNullOrWhiteSpace(e))
                                .Select(e => e.Trim(' '))
                                .ToArray();

            var folderExclusionFilters = cmd.args.Length >= 4 ? cmd.args[3] : string.Empty;
            string[] folderExcludeFilterItems = folderExclusionFilters.Split(CommaSplitToken, StringSplitOptions.RemoveEmptyEntries)
                                .Where(e => !string.IsNullOrWhiteSpace(e))
                                .Select(e => e.Trim(' '))
                                .ToArray();

            var sortOptions = cmd.args.Length >= 5 ? cmd.args[4] : "S-N+";
            if (string.IsNullOrEmpty(sortOptions)) sortOptions = "S-N+";

            try
            {
                // findServiceId also opens a VimClient connection to the owning target. If the
                // topology, node or target is missing it throws, and the catch below reports the
                // error.
                object[] rslt = findServiceId(serviceId, TopologyNode.NodeTypeEnum.Datastore);
                var client = (VimClient)rslt[0];
                // The browse runs only when the client's API version number is above 2 and its
                // type id does not start with ESX in any letter case. Otherwise an error packet
                // explains the limit and the pipe is closed.
                if ((int)client.getVersionApi() > 2
                    && !client.typeId.StartsWith("ESX", StringComparison.InvariantCultureIgnoreCase))
                {
                    TopologyNode datastoreNode = (TopologyNode)rslt[1];
                    NTrace.post(3, TID, new StringBuilder("BrowseDatastore task args: ").AppendLine()
                                                                                                                    .Append("serviceId=").AppendLine(serviceId)
                                                                                                                    .Append("fileNameExclFilters=").Append(filenameExclusionFilters).Append(";[").Append(string.Join(",", fileExcludeFilterItems)).AppendLine("]")
                                                                                                                    .Append("folderExclFilters=").Append(folderExclusionFilters).Append(";[").Append(string.Join(",", folderExcludeFilterItems)).AppendLine("]")
                                                                                                                    .Append("sortOptions=").AppendLine(sortOptions)
                                                                                                                .ToString());

                    //Task starting
                    var browseDsTask = new BrowseDatastore(datastoreNode, client, cmd, pipe, fileExcludeFilterItems, folderExcludeFilterItems, sortOptions);
                    NTrace.post(3, TID, "Task ScanDatastore starting...");
                    // BeginInvoke starts the browse asynchronously and returns at once.
                    // GotTaskResult receives the task back through AsyncState and sends the final
                    // packet on the same pipe.
                    browseDsTask.BeginInvoke(GotTaskResult, browseDsTask);
                }
                else
                {
                    NTrace.post(2, TID, $"Unknown files cannot be detected for {client.getTarget().hostname}. This functionality is only supported for vCenter 4.0 and later.");
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, $"Unknown files cannot be detected for {client.getTarget().hostname}. This functionality is only supported for vCenter 4.0 and later."));
                    if (pipe != null)
                        pipe.Close();
                }
            }
            catch(Exception ex)
            {
                // Any failure before the browse starts is traced in full, sent to the client as
                // STATE_ERROR with the exception message, and followed by closing the pipe.
                NTrace.post(1, TID, ex.ToString());
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, ex.Message));
                if (pipe != null)
                    pipe.Close();
            }
        }


        /// <summary>
        /// Completion callback for the browse started in ScanDatastoreTask. The value returned by
        /// EndInvoke becomes the STATE_IDLE message. If EndInvoke throws, the client gets
        /// STATE_ERROR with a fixed prefix instead, and the task object is disposed in both cases.
        /// </summary>
        private void GotTaskResult(IAsyncResult ar)
        {
            var browseDsTask = ((BrowseDatastore)ar.AsyncState);
            IpcPipe pipe = browseDsTask.Pipe;
            CmdPacket cmd = browseDsTask.CmdPacket;

            try
            {
                NTrace.post(3, TID, "Task ScanDatastore was finished");
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, browseDsTask.EndInvoke(ar)));
            }
            catch (Exception ex)
            {
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, $"Could not scan datastore for unknown files. {ex.Message}"));
            }
            finally
            {
                if (browseDsTask != null)
                    browseDsTask.Dispose();
            }
        }

        /// <summary>
        /// Linear search over parseTable: the lowercased first argument is compared with each
        /// lowercased name, and Length / 2 is the number of rows. On a match, the code string is
        /// parsed and dispatched, and the break leaves i below the row count. If no row matches, i
        /// ends equal to it and an unknown-command ArgumentException follows. Example: 'PowerOffVM'
        /// matches 'powerOffVM' with code 0, which falls to the default branch and runs doVmTask on
        /// a VirtualMachine node.
        /// </summary>
        private void processTask(IpcPipe pipe, CmdPacket cmd)
        {
            int i;
            int poscmd;
            string arg;
            TopologyNode.NodeTypeEnum nodeType;

            try
            {
                for (i = 0; i < parseTable.Length / 2; i++)
                {
                    if (cmd.args[0].ToLower() == parseTable[i, 0].ToLower())
                    {
                        //have a command match
                        arg = cmd.args.Length >= 1 ? cmd.args[0] : "";
                        NTrace.post(2, TID, "processTask: cmd=" + parseTable[i, 0] + ", arg=\"" + arg + "\"");
                        poscmd = int.Parse(parseTable[i, 1]);
                        switch (poscmd)
                        {
                            case -1:
                                doStatus(pipe, cmd);
                                break;
                            case -2:
                                doStart(pipe, cmd);
                                break;
                            case -3:
                                deployVM(pipe, cmd);
                                break;
                            case -4:
                                doValidate(pipe, cmd);
                                break;
                            case -5:
                                doMigrateVM(pipe, cmd);
                                break;
                            // Codes 20 and 21 reuse doVmTask but search HostSystem nodes, so the
                            // service id must name a host rather than a virtual machine.
                            case 20:
                                nodeType = TopologyNode.NodeTypeEnum.HostSystem;
                                doVmTask(poscmd, nodeType, pipe, cmd);
                                break;
                            case 21:
                                nodeType = TopologyNode.NodeTypeEnum.HostSystem;
                                doVmTask(poscmd, nodeType, pipe, cmd);
                                break;
                            case 22:
                                doVAppTask(poscmd, pipe, cmd);
                                break;
                            case 23:
                                doVAppTask(poscmd, pipe, cmd);
                                break;
                            case 24:
                                doVemTask(poscmd, pipe, cmd);
                                break;
                            // Codes 0 to 9 land here, and doVmTask rejects any code it does not
                            // handle.
                            default:
                                nodeType = TopologyNode.NodeTypeEnum.VirtualMachine;
                                doVmTask(poscmd, nodeType, pipe, cmd);
                                break;
                        }
                        break;
                    }
                }
                if (i == parseTable.Length / 2)
                {
                    throw new ArgumentException(string.Format("Unknown command '{0}'", cmd.args[0]));
                }
            }
            catch (Exception e)
            {
                // Every handler failure is turned into a single STATE_ERROR packet carrying the
                // exception message, including ArgumentExceptions for bad syntax, unknown ids or
                // lost targets. This packet is sent before the caller closes the pipe.
                cmd.setState(CmdPacket.STATE_ERROR, e.Message);
                NTrace.error("CS110", TID, "cmdTask: fail, " + e.Message);
                CmdPacket.sendCmd(pipe, cmd);
            }
        }

        /// <summary>
        /// Sends one STATE_SEG line per known target, or a placeholder when the table is null. It
        /// then sends server details from Profile. The version line and the topology line are both
        /// sent as STATE_IDLE.
        /// </summary>
        private void doStatus(IpcPipe pipe, CmdPacket cmd)
        {
            if (_targets == null)
            {
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "** No targets **"));
            }
            else
            {
                // This enumerates Hashtable values, so targets come out in the table's hash order,
                // not the order in which they were assigned.
                foreach (Target t in _targets.Values)
                {
                    string data = string.Format("Target: {0}", t.hostname);
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, data));
                }
            }

            Profile profile = Profile.getInstance();
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "..."));
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "Server started: " + profile.started));
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "      VEM fqdn: " + profile.VEM_fqdn));
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "        VEM ip: " + profile.VEM_ip));
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "        VEM os: " + profile.VEM_os));
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, "Server version: " + profile.version));
            if (_topo == null)
            {
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, "      Topology: Not available"));
            }
            else
            {
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, "      Topology: Ready"));
            }
        }

        /// <summary>
        /// Clones a new, powered-on virtual machine from a template. The template, folder, pool and
        /// name prefix come from data\newVMParms.xml under the branding working directory, not from
        /// the command arguments. The template is found through findName, which also opens the
        /// client. The folder and resource pool are then looked up by name in _topo, and each
        /// missing item throws with its name.
        /// </summary>
        private void deployVM(IpcPipe pipe, CmdPacket cmd)
        {
            VimClient client = null;

            try
            {
                String workDir = Branding.getInstance().getWorkingDirectory();
                NewVMParms parms = new NewVMParms(workDir + "data\\newVMParms.xml");
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + " task beginning..."));

                //Find the template to clone from
                object[] rslt = findName(parms.templateName, TopologyNode.NodeTypeEnum.VirtualMachine);
                client = (VimClient)rslt[0];
                TopologyNode templateNode = (TopologyNode)rslt[1];
                if (templateNode == null)
                {
                    throw new Exception("deployVM: Cannot find template '" + parms.templateName + "'");
                }
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + "      template: " + parms.templateName));

                TopologyNode folderNode = this._topo.FindByName(parms.homeFolder, TopologyNode.NodeTypeEnum.Folder);
                if (folderNode == null)
                {
                    throw new Exception("deployVM: Cannot find folder '" + parms.homeFolder + "'");
                }

                TopologyNode poolNode = this._topo.FindByName(parms.resourcePool, TopologyNode.NodeTypeEnum.ResourcePool);
                if (poolNode == null)
                {
                    throw new Exception("deployVM: Cannot find pool '" + parms.resourcePool + "'");
                }
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + " resource pool: " + parms.resourcePool));

                // The new name is the configured prefix, a hyphen and the next free number among
                // all virtual machines under the topology root; see findNextName for how the
                // number is chosen.
                String newName = findNextName(parms.vmName, this._topo.GetChildren(this._topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true));
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + "        new VM: " + newName));

                // Only the resource pool is set in the relocate spec. The clone is made as a
                // regular machine (template false), is powered on after creation, and carries no
                // configuration changes.
                VimApi60.VirtualMachineRelocateSpec relocateSpec = new VimApi60.VirtualMachineRelocateSpec();
                relocateSpec.pool = getPayload(poolNode);

                VimApi60.VirtualMachineCloneSpec cloneSpec = new VimApi60.VirtualMachineCloneSpec();
                cloneSpec.config = null;
                cloneSpec.location = relocateSpec;
                cloneSpec.powerOn = true;
                cloneSpec.template = false;

                VimApi60.ManagedObjectReference templateMor = getPayload(templateNode);
                VimApi60.ManagedObjectReference folderMor = getPayload(folderNode);
                // cloneVM_Task returns a task reference, which is polled until it leaves the
                // queued and running states.
                VimApi60.ManagedObjectReference task = client.cloneVM_Task(templateMor, folderMor, newName, cloneSpec);

                VimApi60.TaskInfo tinfoClone = waitForTaskCompletion(pipe, cmd, client, task);
                if (tinfoClone.state == VimApi60.TaskInfoState.success)
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, ""));
                }
                else
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, tinfoClone.error.localizedMessage));
                }
            }
            catch (Exception se)
            {
                throw se;
            }
            finally
            {
                // The connection opened by findName is closed here on every path once it exists,
                // whether the clone succeeded, failed or threw.
                if (client != null)
                {
                    client.disconnect(true);
                }
            }
        }

        /// <summary>
        /// Usage is validateMigration serviceId [hostname]. The resource pool is always passed as
        /// null. The host is null when no hostname is given, which the progress line shows as
        /// '(any)'.
        /// </summary>
        private void doValidate(IpcPipe pipe, CmdPacket cmd)
        {
            if (cmd.args.Length < 2)
            {
                throw new ArgumentException("Incorrect syntax, usage: validateMigration VM-serviceId [ hostname ]");
            }
            VimClient client = null;

            try
            {
                String sid = cmd.args[1];
                String h = cmd.args.Length == 2 ? "" : cmd.args[2];
                NTrace.post(3, TID, "doValidate: beginning, " + sid + " " + h);

                VimApi60.ManagedObjectReference pool = null;
                VimApi60.ManagedObjectReference host = null;

                //Get the service to operate on
                object[] rslt = findServiceId(sid, TopologyNode.NodeTypeEnum.VirtualMachine);
                client = (VimClient)rslt[0];
                TopologyNode vmNode = (TopologyNode)rslt[1];

                if (!string.IsNullOrEmpty(h))
                {
                    // The hostname is matched against HostSystem nodes in the current topology. An
                    // unknown name throws before the 'task beginning' packet is sent.
                    TopologyNode hostNode = this._topo.FindByName(h, TopologyNode.NodeTypeEnum.HostSystem);
                    if (hostNode == null)
                    {
                        throw new ArgumentException("No such host '" + h + "'");
                    }
                    host = getPayload(hostNode);
                }

                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + " task beginning..."));
                VimApi60.ManagedObjectReference vmMor = getPayload(vmNode);

                String hv = string.IsNullOrEmpty(h) ? "(any)" : h;
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "Validating VM: " + vmNode.Name + ", host: " + hv));

                // A null or empty event list counts as validated. Otherwise each event's full
                // message is appended on its own '- ' line and the whole text goes back as
                // STATE_ERROR. Example: two events give the header line followed by two dash
                // lines.
                VimApi60.Event[] es = client.validateMigration(vmMor, pool, host);
                if (es == null || es.Length == 0)
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, "migration has been validated."));
                }
                else
                {
                    String results = vmNode.Name + " validation results below:";
                    foreach (VimApi60.Event e in es)
                    {
                        results += "\r\n- " + e.fullFormattedMessage;
                    }
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, results));
                }
            }
            catch (Exception se)
            {
                throw se;
            }
            finally
            {
                if (client != null)
                {
                    client.disconnect(true);
                }
            }
        }

        /// <summary>
        /// Uses the same arguments and validation as doValidate. Here, though, any validation event
        /// stops the command with STATE_ERROR, and only an empty result leads on to migrateVM and
        /// polling of its task.
        /// </summary>
        private void doMigrateVM(IpcPipe pipe, CmdPacket cmd)
        {

            if (cmd.args.Length < 2)
            {
                throw new ArgumentException("Incorrect syntax, usage: migrateVM VM-serviceId [ hostname ]");
            }
            VimClient client = null;

            try
            {
                String sid = cmd.args[1];
                String h = cmd.args.Length == 2 ? "" : cmd.args[2];
                NTrace.post(3, TID, "doMigrateVM: beginning, " + sid + " " + h);

                VimApi60.ManagedObjectReference pool = null;
                VimApi60.ManagedObjectReference host = null;

                //Get the service to operate on
                object[] rslt = findServiceId(sid, TopologyNode.NodeTypeEnum.VirtualMachine);
                client = (VimClient)rslt[0];
                TopologyNode vmNode = (TopologyNode)rslt[1];

                if (!string.IsNullOrEmpty(h))
                {
                    TopologyNode hostNode = this._topo.FindByName(h, TopologyNode.NodeTypeEnum.HostSystem);
                    if (hostNode == null)
                    {
                        throw new ArgumentException("No such host '" + h + "'");
                    }
                    host = getPayload(hostNode);
                }

                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + " task beginning..."));
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + " validating migration of " + vmNode.Name));
                VimApi60.ManagedObjectReference vmMor = getPayload(vmNode);
                String hv = string.IsNullOrEmpty(h) ? "(any)" : h;
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "Validating migration,  VM: " + vmNode.Name + ", host: " + hv));
                VimApi60.Event[] es = client.validateMigration(vmMor, pool, host);
                if (es != null && es.Length != 0)
                {
                    String results = vmNode.Name + " validation results below:";
                    foreach (VimApi60.Event e in es)
                    {
                        results += "\r\n- " + e.fullFormattedMessage;
                    }
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, results));
                    return;
                }


                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "Migrating VM,  VM: " + vmNode.Name + ", host: " + hv));
                // The pool and host are the same values that were just passed to
                // validateMigration, so the migration runs with exactly the inputs that passed
                // validation.
                VimApi60.ManagedObjectReference task = client.migrateVM(vmMor, pool, host);

                VimApi60.TaskInfo tinfoStart = waitForTaskCompletion(pipe, cmd, client, task);
                if (tinfoStart.state == VimApi60.TaskInfoState.success)
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, ""));
                }
                else
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, tinfoStart.error.localizedMessage));
                }
            }
            catch (Exception se)
            {
                throw se;
            }
            finally
            {
                if (client != null)
                {
                    client.disconnect(true);
                }
            }
        }
        /// <summary>
        /// Resolves the service id among nodes of the given type, rebuilds the node's managed
        /// object reference and runs the operation chosen by taskId. Operations that return a task
        /// reference are polled to completion. The direct guest calls return nothing, leave task
        /// null and are reported as done at once.
        /// </summary>
        private void doVmTask(int taskId, TopologyNode.NodeTypeEnum nodeType, IpcPipe pipe, CmdPacket cmd)
        {

            if (cmd.args.Length < 2)
            {
                throw new ArgumentException("Not enough arguments, missing service ID");
            }
            VimClient client = null;
            String serviceId = cmd.args[1];

            NTrace.post(3, TID, "doVmTask: beginning, " + serviceId);
            // This progress packet is sent before the lookup, so an unknown id still produces
            // 'task beginning...' followed by the error packet from processTask.
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + " task beginning..."));
            try
            {

                //Get the service to operate on
                object[] rslt = findServiceId(serviceId, nodeType);
                client = (VimClient)rslt[0];
                TopologyNode vmNode = (TopologyNode)rslt[1];
                VimApi60.ManagedObjectReference vmMor = getPayload(vmNode);



                VimApi60.ManagedObjectReference task = null;

                //Start the task
                try
                {


                    switch (taskId)
                    {
                        case 0:
                            task = client.PowerOffVM_Task(vmMor);
                            break;
                        case 1:
                            client.RebootGuest(vmMor);
                            break;
                        case 2:
                            // API version 4 and above use the overload with two extra boolean
                            // arguments, both passed as true; older versions use the
                            // single-argument form.
                            if ((int)client.getVersionApi() >= 4)
                            {
                                task = client.RemoveAllSnapshots_Task(vmMor, true, true);
                            }
                            else
                            {
                                task = client.RemoveAllSnapshots_Task(vmMor);
                            }
                            break;
                        case 3:
                            client.ResetGuestInformation(vmMor);
                            break;
                        case 4:
                            task = client.ResetVM_Task(vmMor);
                            break;
                        case 5:
                            task = client.RevertToCurrentSnapshot_Task(vmMor, null);
                            break;
                        case 6:
                            client.ShutdownGuest(vmMor);
                            break;
                        case 7:
                            client.StandbyGuest(vmMor);
                            break;
                        case 8:
                            task = client.SuspendVM_Task(vmMor);
                            break;
                        case 9:
                            client.UnmountToolsInstaller(vmMor);
                            break;
                        case 20:
                            task = client.EnterMaintenanceMode_Task(vmMor, 60);
                            break;
                        case 21:
                            task = client.ExitMaintenanceMode_Task(vmMor, 60);
                            break;
                        default:
                            throw new ArgumentException("doVmTask: Internal error, bad taskId " + taskId);
                    }
                }
                catch (Exception e)
                {
                    NTrace.post(3, TID, "doVmTask: failure, " + e.Message);
                    throw e;
                }


                //Now, process the results
                if (task == null)
                {
                    //if a null task has been returned we can return the test as done
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, ""));
                    return;
                }

                // Polling sends progress packets on the same pipe. The returned info then decides
                // between an empty STATE_IDLE and STATE_ERROR carrying the server's localized
                // error message.
                VimApi60.TaskInfo tinfoStart = waitForTaskCompletion(pipe, cmd, client, task);

                //did our operation run successfully
                if (tinfoStart.state == VimApi60.TaskInfoState.success)
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, ""));
                }
                else
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, tinfoStart.error.localizedMessage));
                }
            }
            catch (Exception e)
            {
                NTrace.post(3, TID, "doVmTask: failure, " + e.Message);
                throw e;
            }
            finally
            {
                NTrace.post(3, TID, "doVmTask: done");
                // Disconnect runs on every path once findServiceId has returned a client,
                // including failures inside the task switch.
                if (client != null)
                {
                    client.disconnect(true);
                }
            }
        }

        /// <summary>
        /// Builds a vApp power-on task (code 22) or power-off task (code 23) around the current
        /// topology and the service id. The task's events forward queued, running and failure
        /// notices to the client. This method itself sends only the final STATE_IDLE, and only when
        /// Execute returns true.
        /// </summary>
        private void doVAppTask(int taskId, IpcPipe pipe, CmdPacket cmd)
        {

            if (cmd.args.Length < 2)
            {
                throw new ArgumentException("Not enough arguments, missing service ID");
            }

            string sid = cmd.args[1];
            if(sid.StartsWith(SOLUTION_ID_PREFIX))
            {
                // Replace removes every occurrence of the prefix, not only the leading one; for
                // example, 'VMSPI:vapp-12' becomes 'vapp-12'.
                sid = sid.Replace(SOLUTION_ID_PREFIX, string.Empty);
            }

            NTrace.post(3, TID, "doVAppTask: beginning, " + sid);
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, cmd.args[0] + " task beginning..."));
            bool isDone = false;
            try
            {
                switch (taskId)
                {
                    case 22:
                        VAppPowerOnTask powerOnTask = new VAppPowerOnTask(pipe, cmd, _topo, sid);
                        powerOnTask.TaskQueued += vAppPowerTask_TaskQueued;
                        powerOnTask.TaskRunning += vAppPowerTask_TaskRunning;
                        powerOnTask.TaskFailed += vAppPowerTask_TaskFailed;
                        isDone = powerOnTask.Execute(true);
                        break;
                    case 23:
                        VAppPowerOffTask powerOffTask = new VAppPowerOffTask(pipe, cmd, _topo, sid);
                        powerOffTask.TaskQueued += vAppPowerTask_TaskQueued;
                        powerOffTask.TaskRunning += vAppPowerTask_TaskRunning;
                        powerOffTask.TaskFailed += vAppPowerTask_TaskFailed;
                        isDone = powerOffTask.Execute(true);
                        break;
                }
            }
            catch (Exception e)
            {
                NTrace.post(3, TID, "doVAppTask: failure, " + e.Message);
                throw e;
            }

            // When Execute returns false, nothing more is sent from this method.
            if (isDone)
            {
                CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, ""));
                NTrace.post(3, TID, "Operation successful.");
            }
        }

        /// <summary>
        /// These handlers write to the pipe and packet carried in the event arguments rather than
        /// to fields, so each task reports to the client that started it.
        /// </summary>
        private void vAppPowerTask_TaskQueued(object sender, VITask.TaskEventArgs e)
        {
            CmdPacket.sendCmd(e.Pipe, e.CmdPacket.setState(CmdPacket.STATE_SEG, "Task still queued"));
        }
        private void vAppPowerTask_TaskRunning(object sender, VITask.TaskEventArgs e)
        {
            CmdPacket.sendCmd(e.Pipe, e.CmdPacket.setState(CmdPacket.STATE_SEG, e.Message));
        }

        /// <summary>
        /// Sends the failure text as STATE_ERROR and traces it.
        /// </summary>
        private void vAppPowerTask_TaskFailed(object sender, VITask.TaskEventArgs e)
        {
            CmdPacket.sendCmd(e.Pipe, e.CmdPacket.setState(CmdPacket.STATE_ERROR, e.Message));
            NTrace.post(3, TID, "Operation failed, " + e.Message);
        }

        /// <summary>
        /// taskId is not used. The topology resend runs synchronously on this thread. The client
        /// gets an empty STATE_IDLE only after Execute returns, or processTask's error packet if it
        /// throws.
        /// </summary>
        private void doVemTask(int taskId, IpcPipe pipe, CmdPacket cmd)
        {
            TopologyResendTask task = new TopologyResendTask();
            task.Execute();

            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, ""));
            NTrace.post(3, TID, "Operation successful.");
        }

        /// <summary>
        /// Powers on a virtual machine on the host named in its host property. UpdateNodeDictionary
        /// is called before GetNode looks up that host id, and the host node's payload becomes the
        /// host argument of PowerOnVM_Task.
        /// </summary>
        private void doStart(IpcPipe pipe, CmdPacket cmd)
        {
            if (cmd.args.Length < 2)
            {
                throw new ArgumentException("Not enough arguments, missing service ID");
            }
            VimClient client = null;
            String serviceId = cmd.args[1];
            NTrace.post(3, TID, "doStart: beginning, " + serviceId);
            CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "VM Start task beginning..."));

            try
            {
                object[] rslt = findServiceId(serviceId, TopologyNode.NodeTypeEnum.VirtualMachine);
                client = (VimClient)rslt[0];
                TopologyNode vmNode = (TopologyNode)rslt[1];
                VimApi60.ManagedObjectReference vmMor = getPayload(vmNode);
                string h = vmNode.GetProperty(Topology.Property.host);
                NTrace.post(3, TID, "hostId : " + (h == null ? "" : h));
                this._topo.UpdateNodeDictionary();
                TopologyNode node = this._topo.GetNode(h);
                VimApi60.ManagedObjectReference hostMOR = getPayload(node);
                VimApi60.ManagedObjectReference task = client.PowerOnVM_Task(vmMor, hostMOR);

                // Used only for the trace line; a null task reference is logged as 'nullTask'.
                String taskStr = task == null ? "nullTask" : task.Value.ToString();

                NTrace.post(3, TID, "doStart: PowerOnVM_Task beginning, task=" + taskStr);

                VimApi60.TaskInfo tinfoStart = waitForTaskCompletion(pipe, cmd, client, task);
                if (tinfoStart.state == VimApi60.TaskInfoState.success)
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, ""));
                }
                else
                {
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_ERROR, tinfoStart.error.localizedMessage));
                }
            }
            catch (Exception e)
            {
                NTrace.post(3, TID, "doStart: failure, " + e.Message);
                throw e;
            }
            finally
            {
                NTrace.post(3, TID, "doStart: done");
                if (client != null)
                {
                    client.disconnect(true);
                }
            }
        }
        /// <summary>
        /// Polls the task's info property every 2 seconds. While the task is queued, it sends 'task
        /// still queued'. While running, it sends the percentage when progress is specified,
        /// otherwise a line that grows by one dot per poll: 'task running...', then 'task
        /// running....'. Any other state ends the loops, and the final info is returned for the
        /// caller to judge.
        /// </summary>
        private VimApi60.TaskInfo waitForTaskCompletion(IpcPipe pipe, CmdPacket cmd, VimClient client, VimApi60.ManagedObjectReference task) //throws exception
        {
            VimApi60.TaskInfo tinfo = (VimApi60.TaskInfo)client.getObjectProperty(task, "info");
            String txt = "task running..";
            while (tinfo.state == VimApi60.TaskInfoState.queued)
            {

                //while the task is queued continue to refresh the operation time
                cmd.setState(CmdPacket.STATE_SEG, "task still queued");
                CmdPacket.sendCmd(pipe, cmd);
                System.Threading.Thread.Sleep(2000);
                tinfo = (VimApi60.TaskInfo)client.getObjectProperty(task, "info");

            }
            while (tinfo.state == VimApi60.TaskInfoState.running)
            {
                if (tinfo.progressSpecified)
                {
                    Int32 pct = tinfo.progress;
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "task running [" + pct + "%].."));
                }
                else
                {
                    txt += ".";
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, txt));
                }
                System.Threading.Thread.Sleep(2000);
                tinfo = (VimApi60.TaskInfo)client.getObjectProperty(task, "info");
            }
            if (tinfo.state == VimApi60.TaskInfoState.success)
            {
                NTrace.post(3, TID, "wait: operation successful");
            }
            else
            {
                // Any state other than success after the loops is traced as a failure together
                // with the server's error message.
                NTrace.post(3, TID, "wait: operation failed, " + tinfo.error.localizedMessage);
            }
            return tinfo;
        }

        /// <summary>
        /// Returns the pattern plus a hyphen and a number. The first call scans the given list for
        /// names starting with the pattern and uses one more than the largest number after the last
        /// hyphen. Later calls reuse the cached _lastDeploy and just add one, without rescanning.
        /// </summary>
        public String findNextName(string pattern, List<TopologyNode> vmList) // throws ServiceException 
        {
            ArrayList nameList = new ArrayList();
            const String HYPHEN = "-";
            if (_lastDeploy != -1)
            {
                _lastDeploy++;
                return pattern + HYPHEN + _lastDeploy;
            }
            foreach (TopologyNode vm in vmList)
            {
                String vmName = vm.Name;
                {
                    if (vmName.StartsWith(pattern))
                    {
                        nameList.Add(vmName);
                    }
                }
            }
            // No existing name starts with the pattern, so numbering starts at 1 and the result is
            // pattern-1.
            if (nameList.Count == 0)
            {
                _lastDeploy = 1;
                return pattern + HYPHEN + _lastDeploy;
            }
            int maxSuffix = 0;
            foreach (String lastName in nameList)
            {
                // Example: pattern 'web' with 'web-3', 'web-10' and 'webserver' gives 11, so the
                // result is 'web-11'. 'webserver' has no hyphen, so LastIndexOf returns -1, the
                // whole name fails to parse and is skipped. The next call returns 'web-12'.
                int ix = lastName.LastIndexOf(HYPHEN);
                int suffix;
                if (int.TryParse(lastName.Substring(ix + 1).Trim(), out suffix) && suffix > maxSuffix)
                {
                    maxSuffix = suffix;
                }
            }
            _lastDeploy = maxSuffix;
            _lastDeploy++;
            return pattern + HYPHEN + _lastDeploy;
        }

        /// <summary>
        /// Walks every direct child of the topology root, reads its target property and searches
        /// all descendants of the requested type. A node matches when its id equals the service id,
        /// with or without the VMSPI: prefix. The first match is resolved to its Target and
        /// connected through doConnect. The caller receives the VimClient and the node, and the
        /// handlers disconnect that client when done.
        /// </summary>
        private object[] findServiceId(String serviceId, TopologyNode.NodeTypeEnum nodeType) // throws ServiceException
        {
            if (_topo == null)
            {
                throw new ArgumentException("findServiceId: no topology obtained yet. You must wait until the collector has collected its first topology.");
            }

            foreach (TopologyNode host in _topo.GetDirectChildren(this._topo.Root))
            {
                string t = host.GetProperty(Topology.Property.target);
                List<TopologyNode> vms = this._topo.GetChildren(host, nodeType, true);
                foreach (TopologyNode d in vms)
                {
                    if (d.Id == serviceId || SOLUTION_ID_PREFIX + d.Id == serviceId)
                    {
                        if (d.Type == nodeType)
                        {
                            if (t == null)
                            {
                                throw new ArgumentException("findServiceId: No target property in topology");
                            }
                            // Lookup by the top-level node's target property; no entry means no
                            // Target was assigned under that hostname.
                            Target target = (Target)_targets[t];
                            if (target == null)
                            {
                                throw new ArgumentException("findServiceId: No collection target for this item.  " +
                                                            "Perhaps the target system has gone down?");
                            }
                            NTrace.post(3, TID, "findServiceId: vmId=" + d.GetProperty(Topology.Property.vmwareId) + ", target: " + target.hostname);
                            return new object[] { doConnect(target), d };
                        }
                    }
                }
            }
            throw new ArgumentException("findServiceId: Unknown serviceId '" + serviceId + "'.");
        }

        /// <summary>
        /// Returns null for a node without a payload. A payload whose exact runtime type is
        /// ManagedObjectReference is rebuilt through VimClient.createMOR from its type and Value.
        /// Any other payload is cast directly, which succeeds for derived types and throws
        /// InvalidCastException otherwise.
        /// </summary>
        private VimApi60.ManagedObjectReference getPayload(TopologyNode node)
        {
            if (node.Payload == null)
            {
                return null;
            }
            if (node.Payload.GetType() == typeof(VimApi60.ManagedObjectReference))
            {
                VimApi60.ManagedObjectReference rslt = (VimApi60.ManagedObjectReference)node.Payload;
                return VimClient.createMOR(rslt.type, rslt.Value);
            }
            else if (node.Payload.GetType() == typeof(VimApi60.ManagedObjectReference))
            {
                VimApi60.ManagedObjectReference rslt = (VimApi60.ManagedObjectReference)node.Payload;
                return VimClient.createMOR(rslt.type, rslt.Value);
            }
            else
            {
                return (VimApi60.ManagedObjectReference)node.Payload;
            }
        }

        /// <summary>
        /// Creates a fresh VimClient for each call and connects it to the target. Any connection
        /// error becomes an ArgumentException prefixed 'Connection failure, ', which processTask
        /// then sends to the client.
        /// </summary>
        private VimClient doConnect(Target t) //throws exception
        {
            VimClient client = new VimClient();

            try
            {
                client.connect(t, true);
                return client;
            }
            catch (Exception e)
            {
                throw new ArgumentException("Connection failure, " + e.Message);
            }
        }

        /// <summary>
        /// Same walk as findServiceId, but it matches by display name and also requires the target
        /// type recorded by assignTarget to be VC:api2 or ESX:api2. A missing type becomes '???'
        /// and so fails that check with the legacy-target error.
        /// </summary>
        private object[] findName(String name, TopologyNode.NodeTypeEnum nodeType) // throws ServiceException
        {
            if (_topo == null)
            {
                throw new ArgumentException("findName: no topology obtained yet");
            }

            foreach (TopologyNode host in _topo.GetDirectChildren(this._topo.Root))
            {
                string t = host.GetProperty(Topology.Property.target);
                List<TopologyNode> vms = this._topo.GetChildren(host, nodeType, true);
                foreach (TopologyNode d in vms)
                {
                    if (d.Name == name && d.Type == nodeType)
                    {
                        if (t == null)
                        {
                            throw new ArgumentException("findName: No target property in topology");
                        }
                        Target target = (Target)_targets[t];
                        if (target == null)
                        {
                            throw new ArgumentException("findName: No target for this item");
                        }
                        String tt = (String)_targetTypes[t];
                        if (tt == null)
                        {
                            tt = "???";
                        }

                        if (tt != "VC:api2" && tt != "ESX:api2")
                        {
                            throw new ArgumentException("findName: Legacy ESX targets not supported");
                        }
                        // The connection is opened before the trace line, so a connection failure
                        // throws without logging the found id.
                        object[] found = new object[] { doConnect(target), d };
                        NTrace.post(3, TID, "findName: vmId=" + d.GetProperty(Topology.Property.vmwareId));
                        return found;
                    }
                }
            }
            throw new ArgumentException("findName: Unknown name '" + name + "'");
        }

        /// <summary>
        /// ShutdownListener callback registered in the constructor. It only stops the pipe server
        /// and clears the registry name, leaving the singleton, targets and topology in place.
        /// </summary>
        public void shutdown()
        {
            NTrace.post(3, TID, "shutdown beginning");
            this.stopServer();
            NTrace.post(3, TID, "shutdown done");
        }
    }
}
