/*
 * Maps named metrics of the form Class.field to vSphere performance counter ids, so the collectors
 * request only counters the server actually offers. The public constructor takes the server's
 * PerfCounterInfo list and indexes each counter under a group.name.rollup key built by
 * getUniqueKey. It then runs loadReverseLookup over the datastore, pool, host and VM tables. That
 * step drops rows the server lacks, records them as unsupported and stores an id-to-metric-name
 * map per group. buildMetricList turns a group's remaining rows into PerfMetricId requests, and
 * the lookup methods translate returned ids back to keys, rollups and names; the hash tables they
 * read are filled only by the public constructor.
 */
using System;
using System.Collections;
using ixtaNex;
using ixtaNex.Collectors;
using VimApi60;

namespace zenleVan.Collectors
{
    /// <summary>
    /// Each counter table is a rows-by-4 string array. Column 0 is the metric name Class.field,
    /// column 1 the instance filter, column 2 the unique key matched against the server's counters,
    /// and column 3 "true" when the row is requested whatever the configuration says.
    /// loadReverseLookup may replace these arrays with smaller ones, so row counts after
    /// construction can be lower than the literals.
    /// </summary>
    public class Counters
    {
        /// <summary>
        /// Trace tag passed to every NTrace call in this class, so its messages can be told apart
        /// from other components.
        /// </summary>
        private const string TID = "CTRS";

        /// <summary>
        /// Maps a unique key such as cpu.usage.average to the server's integer counter id taken
        /// from PerfCounterInfo.key. It is read by getCounterId, buildMetricList and
        /// loadReverseLookup; if the input repeats a key, the last entry seen wins.
        /// </summary>
        protected Hashtable _counterTable;

        /// <summary>
        /// Inverse of _counterTable, from integer counter id back to the unique key; lookupUKey
        /// reads it and gets null for an id the server never listed.
        /// </summary>
        protected Hashtable _idTable;

        /// <summary>
        /// Keyed by counterGroup; each value is its own Hashtable from counter id to the column 0
        /// metric name of that group's table. The same id can therefore map to different names in
        /// different groups.
        /// </summary>
        protected Hashtable _rvLookup;

        /// <summary>
        /// Counter id to the PerfSummaryType rollup the server reported for it, stored boxed and
        /// cast back by lookupRollup.
        /// </summary>
        protected Hashtable _rollupTable;

        /// <summary>
        /// Comma-separated list of unique keys that appear in the tables but not on the server. It
        /// grows across all four loadReverseLookup calls and is published to Profile when
        /// non-empty.
        /// </summary>
        protected string _unsupported;

        /// <summary>
        /// Resource pool rows; buildMetricList also falls back to this table for any group value
        /// other than host, vm or datastore.
        /// </summary>
        public string[,] poolPerfCounters;

        /// <summary>
        /// Several host metric names appear twice with different server counters. For example,
        /// HostDiskStats.reads comes from both disk.numberRead.summation and
        /// datastore.numberReadAveraged.average, so both ids reverse-map to the same name.
        /// </summary>
        public string[,] hostPerfCounters;

        /// <summary>
        /// Its unique keys overlap with hostPerfCounters, but it is loaded under its own group, so
        /// its reverse map in _rvLookup stays separate from the host one.
        /// </summary>
        public string[,] datastoreHostCounters;

        /// <summary>
        /// On newer API levels the constructor replaces this array with the result of
        /// FilteredVmCounters, which drops the VMDiskStats rows that read disk.* counters.
        /// </summary>
        public string[,] vmPerfCounters;

        /// <summary>
        /// FilteredVmCounters uses only this table's row count, which has to equal the number of
        /// VMDiskStats disk.* rows it removes from vmPerfCounters; both are four here.
        /// </summary>
        public string[,] vmDiskPerfCounters;

        /// <summary>
        /// Selects which table buildMetricList reads and under which key of _rvLookup a group's
        /// reverse map is stored.
        /// </summary>
        public enum counterGroup
        {
            datastore,
            pool,
            host,
            vm
        }
        
        /// <summary>
        /// Fills only the counter arrays and leaves every Hashtable null. A subclass using it must
        /// create and fill _counterTable before calling loadReverseLookup, buildMetricList or
        /// getCounterId, since they dereference it.
        /// </summary>
        protected Counters()
        {
            // These tables repeat those in the public constructor row for row, so an edit to one
            // copy does not reach the other.
            poolPerfCounters = new[,]
                {
                    {"ResourcePool.cpuUsageMhz", "", "cpu.usagemhz.average", "false"},
                    {
                        "ResourcePool.memoryUsed", "", "mem.usage.average", "false"
                    }
                };

            // HostStats, HostDiskStats, HostAdapterStats and HostNetStats rows share this table.
            // getClassName splits each name at its first dot to decide which configuration switch
            // governs the row.
            hostPerfCounters = new[,]
                {
                    // VMware CPU Metrics (High Elasticity)
                    {"HostStats.cpuUsedPct", "*", "cpu.usage.average", "true"},
                    {"HostStats.idle", "*", "cpu.idle.summation", "true"},
                    {"HostStats.cpuUsageMhz", "", "cpu.usagemhz.average", "false"},
                    {"HostStats.cpuReservedCapacity", "", "cpu.reservedCapacity.average", "false"},

                    // VMware Memory Metrics (High Elasticity)
                    {"HostStats.memoryActive", "", "mem.active.average", "false"},
                    {"HostStats.memoryAvail", "", "mem.consumed.average", "false"},
                    {
                        "HostStats.memoryFree", "*", "mem.heapfree.average", "false"
                    },
                    {"HostStats.memoryOverhd", "", "mem.overhead.average", "false"},
                    {"HostStats.memoryReservedCapacity", "", "mem.reservedCapacity.average", "false"},
                    {"HostStats.memoryShared", "", "mem.shared.average", "false"},
                    {"HostStats.memorySharedCommon", "", "mem.sharedcommon.average", "false"},
                    {"HostStats.memorySysHeapSize", "", "mem.heap.average", "false"},
                    {"HostStats.memoryCompressed", "", "mem.compressed.average", "false"},
                    {"HostStats.memoryCompressionRate", "", "mem.compressionRate.average", "false"},
                    {"HostStats.memoryDecompressionRate", "", "mem.decompressionRate.average", "false"},
                    {"HostStats.memoryBalloonPct", "", "mem.vmmemctl.average", "false"},
                    {"HostStats.cpuLatency", "", "cpu.latency.average", "false"},
                    {"HostStats.diskMaxTotalLatency", "", "disk.maxTotalLatency.latest", "false"},
                    {"HostStats.hbrNetRx", "", "hbr.hbrNetRx.average", "false"},
                    {"HostStats.hbrNetTx", "", "hbr.hbrNetTx.average", "false"},
                    {"HostStats.hbrNumVms", "", "hbr.hbrNumVms.average", "false"},
                    {"HostStats.memoryLatency", "", "mem.latency.average", "false"},
                    {"HostStats.memoryllSwapInRate", "", "mem.llSwapInRate.average", "false"},
                    {"HostStats.memoryllSwapOutRate", "", "mem.llSwapOutRate.average", "false"},
                    
                    {"HostStats.totalDiskUsageRate", "", "disk.usage.average", "false"},

                    // VMware CPU Metrics (Low Elasticity)
                    {"HostStats.cpuCoStopPct", "", "cpu.costop.summation", "false"},  // Used to alert on CPU Overcommit
                    // VMware Disk Metrics (Per Instance - Not averaged)
                    {
                        "HostDiskStats.aborts", "*", "disk.commandsAborted.summation", "false"
                    },
                    {"HostDiskStats.commandsPS", "*", "disk.commands.summation", "false"},
                    {
                        "HostDiskStats.deviceReadLatency", "*", "disk.deviceReadLatency.average", "false"
                    },
                    {
                        "HostDiskStats.deviceWriteLatency", "*", "disk.deviceWriteLatency.average", "false"
                    },
                    {
                        "HostDiskStats.diskReadRate", "*", "disk.read.average", "true"
                    },
                    {
                        "HostDiskStats.diskWriteRate", "*", "disk.write.average", "true"
                    },
                    {"HostDiskStats.maxQueueDepth", "*", "disk.maxQueueDepth.average", "false"},
                    {"HostDiskStats.reads", "*", "disk.numberRead.summation", "true"},
                    {"HostDiskStats.resets", "*", "disk.busResets.summation", "false"},
                    {"HostDiskStats.totalLatency", "*", "disk.totalLatency.average", "false"},
                    {"HostDiskStats.totalReadLatency", "*", "disk.totalReadLatency.average", "false"  },
                    {"HostDiskStats.totalWriteLatency", "*", "disk.totalWriteLatency.average", "false" },
                    {"HostDiskStats.writes", "*", "disk.numberWrite.summation", "true"                },
                    {"HostDiskStats.queueLatency", "*", "disk.queueLatency.average", "false"          },
                    {"HostDiskStats.kernelReadLatency", "*", "disk.kernelReadLatency.average", "false"},
                    {"HostDiskStats.kernelWriteLatency", "*", "disk.kernelWriteLatency.average", "false"  },
                    {"HostDiskStats.kernelCommandLatency", "*", "disk.kernelLatency.average", "false"     },
                    // VMware Datastore Metrics (Per Instance - Not averaged)
                    {
                        "HostDiskStats.reads", "*", "datastore.numberReadAveraged.average", "true"            },
                    {
                        "HostDiskStats.writes", "*", "datastore.numberWriteAveraged.average", "true"          },
                    {
                        "HostDiskStats.diskReadRate", "*", "datastore.read.average", "true"          },
                    {
                        "HostDiskStats.totalReadLatency", "*", "datastore.totalReadLatency.average", "false"  },
                    {
                        "HostDiskStats.totalWriteLatency", "*", "datastore.totalWriteLatency.average", "false" },
                    {
                        "HostDiskStats.diskWriteRate", "*", "datastore.write.average", "true"                }, 
                    {
                        "HostAdapterStats.maxTotalLatency", "*", "storageAdapter.maxTotalLatency.latest", "false"
                    },
                    {"HostAdapterStats.commandsPS", "*", "storageAdapter.commandsAveraged.average", "false"                    },
                    {"HostAdapterStats.totalWriteLatency", "*", "storageAdapter.totalWriteLatency.average", "false"},
                    {"HostAdapterStats.totalReadLatency", "*", "storageAdapter.totalReadLatency.average", "false"},
                    {"HostAdapterStats.OIOsPct", "*", "storageAdapter.OIOsPct.average", "false"                   },
                    {"HostAdapterStats.writeRate", "*", "storageAdapter.write.average", "false"                   },
                    {"HostAdapterStats.readRate", "*", "storageAdapter.read.average", "false"                     },
                    
                    // VMware Network Metrics
                    {"HostNetStats.receiveRate", "*", "net.received.average", "true"},
                    {"HostNetStats.transmitRate", "*", "net.transmitted.average", "true"},
                    {"HostNetStats.packetsRx", "*", "net.packetsRx.summation", "false"},
                    {"HostNetStats.packetsTx", "*", "net.packetsTx.summation", "false"},
                    {"HostNetStats.droppedRx", "*", "net.droppedRx.summation", "false"},
                    {"HostNetStats.droppedTx", "*", "net.droppedTx.summation", "false"},
                    {"HostNetStats.totalUsageRate", "*", "net.usage.average", "false"}                };

            // Rows whose class is DatastoreHostStats, HostDiskStats or DatastoreStats. None is
            // flagged "true", so buildMetricList selects them only when config is null or enables
            // that class.
            datastoreHostCounters = new[,]
                {
                    {"DatastoreHostStats.reads", "*", "datastore.numberReadAveraged.average", "false"},
                    {"DatastoreHostStats.writes", "*", "datastore.numberWriteAveraged.average", "false"},
                    {"DatastoreHostStats.write", "*", "datastore.write.average", "false"},
                    {"DatastoreHostStats.read", "*", "datastore.read.average", "false"},
                    {
                        "DatastoreHostStats.deviceReadLatency", "*", "disk.deviceReadLatency.average", "false"
                    },
                    {
                        "DatastoreHostStats.deviceWriteLatency", "*", "disk.deviceWriteLatency.average", "false"
                    },
                    {"DatastoreHostStats.maxQueueDepth", "*", "disk.maxQueueDepth.average", "false"},
                    {"HostDiskStats.reads", "*", "disk.numberRead.summation", "false" },
                    {"HostDiskStats.writes", "*", "disk.numberWrite.summation", "false"},
                    {"HostDiskStats.write", "*", "disk.write.average", "false"        },
                    {"HostDiskStats.read", "*", "disk.read.average", "false"          },
                    {
                        "DatastoreStats.sdrsNormalizedWriteLatency", "*", "datastore.datastoreNormalWriteLatency.latest", "false"
                    },
                    {"DatastoreStats.sdrsNormalizedReadLatency", "*", "datastore.datastoreNormalReadLatency.latest", "false"},
                    {"DatastoreStats.sdrsOutstandingWriteRequests", "*", "datastore.datastoreWriteOIO.latest", "false"      },
                    {"DatastoreStats.sdrsOutstandingReadRequests", "*", "datastore.datastoreReadOIO.latest", "false"        },
                    {"DatastoreStats.sdrsWriteIOPS", "*", "datastore.datastoreWriteIops.latest", "false"                     },
                    {"DatastoreStats.sdrsReadIOPS", "*", "datastore.datastoreReadIops.latest", "false"                       },
                    {"DatastoreStats.siocMaxQueueDepth", "*", "datastore.datastoreMaxQueueDepth.latest", "false"             },
                    {"DatastoreStats.siocNormalizedLatency", "*", "datastore.sizeNormalizedDatastoreLatency.average", "false"},
                    {"DatastoreStats.siocAggregatedIOPS", "*", "datastore.datastoreIops.average", "false"                    },
                    {"DatastoreStats.VMObservedLatency", "*", "datastore.datastoreVMObservedLatency.latest", "false"         }
                };

            /* VirtualCenter Performance Counters - (Hash counter name to counter ID) - Note that some counter Ids 
                 * change between releases making using the VIM API neccesary to map the right counter ID */
            vmPerfCounters = new[,]
                {
                    // VMware CPU Metrics  (High Elasticity)
                    {"VMStats.cpuReadyPct", "*", "cpu.ready.summation", "false"},
                    {"VMStats.cpuSystemPct", "*", "cpu.system.summation", "false"},
                    // Alarms
                    {"VMStats.cpuUsageMhz", "", "cpu.usagemhz.average", "false"},
                    {"VMStats.cpuUsedPct", "*", "cpu.usage.average", "false"},
                    {"VMStats.cpuSwapWaitPct", "*", "cpu.swapwait.summation", "false"},
                    {"VMStats.idleSec", "*", "cpu.wait.summation", "false"},
                    // VMware Memory Metrics (High Elasticity)
                    {"VMStats.memoryActiveMB", "", "mem.active.average", "false"},
                    {"VMStats.memoryMaximum", "", "mem.consumed.maximum", "false"},
                    {"VMStats.memoryMinimum", "", "mem.consumed.minimum", "false"},
                    {"VMStats.memoryOverhd", "", "mem.overhead.average", "false"},
                    {"VMStats.memoryShared", "", "mem.shared.average", "false"},
                    {"VMStats.memorySwapped", "", "mem.swapped.average", "false"},
                    {"VMStats.memorySwapin", "", "mem.swapin.average", "false"},
                    {"VMStats.memorySwapout", "", "mem.swapout.average", "false"},
                    {"VMStats.memoryCompressed", "", "mem.compressed.average", "false"},
                    {"VMStats.memoryCompressionRate", "", "mem.compressionRate.average", "false"},
                    {"VMStats.memoryDecompressionRate", "", "mem.decompressionRate.average", "false"},
                    {"VMStats.memoryZipped", "", "mem.zipped.latest", "false"},
                    {"VMStats.memoryZipSaved", "", "mem.zipSaved.latest", "false"},
                    {"VMStats.usedSec", "*", "cpu.used.summation", "false"},
                    {"VMStats.cpuLatency", "", "cpu.latency.average", "false"},
                    {"VMStats.diskMaxTotalLatency", "", "disk.maxTotalLatency.latest", "false"},
                    {"VMStats.memoryLatency", "", "mem.latency.average", "false"},
                    {"VMStats.memoryllSwapInRate", "", "mem.llSwapInRate.average", "false"},
                    {"VMStats.memoryllSwapOutRate", "", "mem.llSwapOutRate.average", "false"},
                    {"VMStats.droppedPacketsTotal", "", "net.droppedRx.summation", "false"},
                    {"VMStats.droppedPacketsTotal", "", "net.droppedTx.summation", "false"},
                    // VMWare CPU Metrics (Low Elasticity)
                    {"VMStats.cpuCoStopPct", "", "cpu.costop.summation", "false"},    // Used to provide advisories on CPU Overcommit
                    {"VMStats.cpuIdlePct", "", "cpu.idle.summation", "false"},
                    // VMWare memory metrics (low elasticity)
                    {"VMStats.memoryBalloonPct", "", "mem.vmmemctl.average", "false"},
                    {"VMStats.memoryUsedPct", "*", "mem.consumed.average", "false"},
                    // VMware Disk Metrics (Per Instance - Not averaged)
                    {
                        "VMStats.commandsFailed", "*", "disk.busResets.summation", "false"
                    },
                    {
                        "VMStats.commandsFailed", "*", "disk.commandsAborted.summation", "false"
                    },
                    {"VMDiskStats.kbRead", "*", "virtualDisk.read.average", "true"},
                    {"VMDiskStats.kbWritten", "*", "virtualDisk.write.average", "true"},
                    {"VMDiskStats.readOIO", "*", "virtualDisk.readOIO.latest", "true"},
                    {"VMDiskStats.writeOIO", "*", "virtualDisk.writeOIO.latest", "true"},
                    {"VMDiskStats.reads", "*", "virtualDisk.numberReadAveraged.average", "true"},
                    {"VMDiskStats.writes", "*", "virtualDisk.numberWriteAveraged.average", "true"},
                    {"VMDiskStats.readLatency", "*", "virtualDisk.totalReadLatency.average", "true"},
                    {"VMDiskStats.writeLatency", "*", "virtualDisk.totalWriteLatency.average", "true"},
                    // Non-averaged devices
                    {"VMDiskStats.kbRead", "*", "disk.read.average", "true"},
                    {"VMDiskStats.kbWritten", "*", "disk.write.average", "true"},
                    {"VMDiskStats.reads", "*", "disk.numberRead.summation", "true"},
                    {"VMDiskStats.writes", "*", "disk.numberWrite.summation", "true"},
                    // VMware Network Metrics
                    {"VMNetStats.receiveRate", "*", "net.received.average", "true"},
                    {"VMNetStats.transmitRate", "*", "net.transmitted.average", "true"},
                    {"VMNetStats.packetsRx", "*", "net.packetsRx.summation", "false"},
                    {"VMNetStats.packetsTx", "*", "net.packetsTx.summation", "false"}
                };

            vmDiskPerfCounters = new[,]
                {
                    // Interval 300 VMware disk counters
                    {"VMDiskStats.kbRead", "*", "disk.read.average", "true"},
                    {"VMDiskStats.kbWritten", "*", "disk.write.average", "true"},
                    {"VMDiskStats.reads", "*", "disk.numberRead.summation", "true"},
                    {"VMDiskStats.writes", "*", "disk.numberWrite.summation", "true"}
                };
            // Starts empty so that the first missing counter added by loadReverseLookup gets no
            // leading comma.
            _unsupported = "";
        }

        /// <summary>
        /// Requires a non-empty info array and a non-null client, which is dereferenced for its
        /// version. Each PerfCounterInfo is checked and indexed on its own, so one malformed entry
        /// is logged as CT100 and skipped instead of failing the whole build.
        /// </summary>
        public Counters(PerfCounterInfo[] info, VimClient client)
        {
            try
            {
                // The table literals are built fresh for each instance, so loadReverseLookup and
                // the VM filter can shrink them without affecting any other instance.
                poolPerfCounters = new[,]
                {
                    {"ResourcePool.cpuUsageMhz", "", "cpu.usagemhz.average", "false"},
                    {
                        "ResourcePool.memoryUsed", "", "mem.usage.average", "false"
                    }
                };

                hostPerfCounters = new[,]
                {
                    // VMware CPU Metrics (High Elasticity)
                    {"HostStats.cpuUsedPct", "*", "cpu.usage.average", "true"},
                    {"HostStats.idle", "*", "cpu.idle.summation", "true"},
                    {"HostStats.cpuUsageMhz", "", "cpu.usagemhz.average", "false"},
                    {"HostStats.cpuReservedCapacity", "", "cpu.reservedCapacity.average", "false"},

                    // VMware Memory Metrics (High Elasticity)
                    {"HostStats.memoryActive", "", "mem.active.average", "false"},
                    {"HostStats.memoryAvail", "", "mem.consumed.average", "false"},
                    {
                        "HostStats.memoryFree", "*", "mem.heapfree.average", "false"
                    },
                    {"HostStats.memoryOverhd", "", "mem.overhead.average", "false"},
                    {"HostStats.memoryReservedCapacity", "", "mem.reservedCapacity.average", "false"},
                    {"HostStats.memoryShared", "", "mem.shared.average", "false"},
                    {"HostStats.memorySharedCommon", "", "mem.sharedcommon.average", "false"},
                    {"HostStats.memorySysHeapSize", "", "mem.heap.average", "false"},
                    {"HostStats.memoryCompressed", "", "mem.compressed.average", "false"},
                    {"HostStats.memoryCompressionRate", "", "mem.compressionRate.average", "false"},
                    {"HostStats.memoryDecompressionRate", "", "mem.decompressionRate.average", "false"},
                    {"HostStats.memoryBalloonPct", "", "mem.vmmemctl.average", "false"},
                    {"HostStats.cpuLatency", "", "cpu.latency.average", "false"},
                    {"HostStats.diskMaxTotalLatency", "", "disk.maxTotalLatency.latest", "false"},
                    {"HostStats.hbrNetRx", "", "hbr.hbrNetRx.average", "false"},
                    {"HostStats.hbrNetTx", "", "hbr.hbrNetTx.average", "false"},
                    {"HostStats.hbrNumVms", "", "hbr.hbrNumVms.average", "false"},
                    {"HostStats.memoryLatency", "", "mem.latency.average", "false"},
                    {"HostStats.memoryllSwapInRate", "", "mem.llSwapInRate.average", "false"},
                    {"HostStats.memoryllSwapOutRate", "", "mem.llSwapOutRate.average", "false"},
                    
                    {"HostStats.totalDiskUsageRate", "", "disk.usage.average", "false"},

                    // VMware CPU Metrics (Low Elasticity)
                    {"HostStats.cpuCoStopPct", "", "cpu.costop.summation", "false"},  // Used to alert on CPU Overcommit
                    // VMware Disk Metrics (Per Instance - Not averaged)
                    {
                        "HostDiskStats.aborts", "*", "disk.commandsAborted.summation", "false"
                    },
                    {"HostDiskStats.commandsPS", "*", "disk.commands.summation", "false"},
                    {
                        "HostDiskStats.deviceReadLatency", "*", "disk.deviceReadLatency.average", "false"
                    },
                    {
                        "HostDiskStats.deviceWriteLatency", "*", "disk.deviceWriteLatency.average", "false"
                    },
                    {
                        "HostDiskStats.diskReadRate", "*", "disk.read.average", "true"
                    },
                    {
                        "HostDiskStats.diskWriteRate", "*", "disk.write.average", "true"
                    },
                    {"HostDiskStats.maxQueueDepth", "*", "disk.maxQueueDepth.average", "false"},
                    {"HostDiskStats.reads", "*", "disk.numberRead.summation", "true"},
                    {"HostDiskStats.resets", "*", "disk.busResets.summation", "false"},
                    {"HostDiskStats.totalLatency", "*", "disk.totalLatency.average", "false"},
                    {"HostDiskStats.totalReadLatency", "*", "disk.totalReadLatency.average", "false"  },
                    {"HostDiskStats.totalWriteLatency", "*", "disk.totalWriteLatency.average", "false" },
                    {"HostDiskStats.writes", "*", "disk.numberWrite.summation", "true"                },
                    {"HostDiskStats.queueLatency", "*", "disk.queueLatency.average", "false"          },
                    {"HostDiskStats.kernelReadLatency", "*", "disk.kernelReadLatency.average", "false"}, //Kernel Read Latency
                    {"HostDiskStats.kernelWriteLatency", "*", "disk.kernelWriteLatency.average", "false"  },
                    {"HostDiskStats.kernelCommandLatency", "*", "disk.kernelLatency.average", "false"     },
                    // VMware Datastore Metrics (Per Instance - Not averaged)
                    {
                        "HostDiskStats.reads", "*", "datastore.numberReadAveraged.average", "true"            },//Average Read requests /per sec
                    {
                        "HostDiskStats.writes", "*", "datastore.numberWriteAveraged.average", "true"          },//Average Write requests / per se
                    {
                        "HostDiskStats.diskReadRate", "*", "datastore.read.average", "true"          },
                    {
                        "HostDiskStats.totalReadLatency", "*", "datastore.totalReadLatency.average", "false"  },
                    {
                        "HostDiskStats.totalWriteLatency", "*", "datastore.totalWriteLatency.average", "false" },
                    {
                        "HostDiskStats.diskWriteRate", "*", "datastore.write.average", "true"                },
                    {
                        "HostAdapterStats.maxTotalLatency", "*", "storageAdapter.maxTotalLatency.latest", "false"
                    },
                    {"HostAdapterStats.commandsPS", "*", "storageAdapter.commandsAveraged.average", "false"                    },
                    {"HostAdapterStats.totalWriteLatency", "*", "storageAdapter.totalWriteLatency.average", "false"},
                    {"HostAdapterStats.totalReadLatency", "*", "storageAdapter.totalReadLatency.average", "false"},
                    {"HostAdapterStats.OIOsPct", "*", "storageAdapter.OIOsPct.average", "false"                   },
                    {"HostAdapterStats.writeRate", "*", "storageAdapter.write.average", "false"                   },
                    {"HostAdapterStats.readRate", "*", "storageAdapter.read.average", "false"                     },

                    // VMware Network Metrics
                    {"HostNetStats.receiveRate", "*", "net.received.average", "true"},
                    {"HostNetStats.transmitRate", "*", "net.transmitted.average", "true"},
                    {"HostNetStats.packetsRx", "*", "net.packetsRx.summation", "false"},
                    {"HostNetStats.packetsTx", "*", "net.packetsTx.summation", "false"},
                    {"HostNetStats.droppedRx", "*", "net.droppedRx.summation", "false"},
                    {"HostNetStats.droppedTx", "*", "net.droppedTx.summation", "false"},
                    {"HostNetStats.totalUsageRate", "*", "net.usage.average", "false"}                };

                datastoreHostCounters = new[,]
                {
                    {"DatastoreHostStats.reads", "*", "datastore.numberReadAveraged.average", "false"},
                    {"DatastoreHostStats.writes", "*", "datastore.numberWriteAveraged.average", "false"},
                    {"DatastoreHostStats.write", "*", "datastore.write.average", "false"},
                    {"DatastoreHostStats.read", "*", "datastore.read.average", "false"},
                    {
                        "DatastoreHostStats.deviceReadLatency", "*", "disk.deviceReadLatency.average", "false"
                    },
                    {
                        "DatastoreHostStats.deviceWriteLatency", "*", "disk.deviceWriteLatency.average", "false"
                    },
                    {"DatastoreHostStats.maxQueueDepth", "*", "disk.maxQueueDepth.average", "false"},
                    {"HostDiskStats.reads", "*", "disk.numberRead.summation", "false" },
                    {"HostDiskStats.writes", "*", "disk.numberWrite.summation", "false"},
                    {"HostDiskStats.write", "*", "disk.write.average", "false"        },
                    {"HostDiskStats.read", "*", "disk.read.average", "false"          },
                    {
                        "DatastoreStats.sdrsNormalizedWriteLatency", "*", "datastore.datastoreNormalWriteLatency.latest", "false"
                    },
                    {"DatastoreStats.sdrsNormalizedReadLatency", "*", "datastore.datastoreNormalReadLatency.latest", "false"},
                    {"DatastoreStats.sdrsOutstandingWriteRequests", "*", "datastore.datastoreWriteOIO.latest", "false"      },
                    {"DatastoreStats.sdrsOutstandingReadRequests", "*", "datastore.datastoreReadOIO.latest", "false"        },
                    {"DatastoreStats.sdrsWriteIOPS", "*", "datastore.datastoreWriteIops.latest", "false"                     },
                    {"DatastoreStats.sdrsReadIOPS", "*", "datastore.datastoreReadIops.latest", "false"                       },
                    {"DatastoreStats.siocMaxQueueDepth", "*", "datastore.datastoreMaxQueueDepth.latest", "false"             },
                    {"DatastoreStats.siocNormalizedLatency", "*", "datastore.sizeNormalizedDatastoreLatency.average", "false"},
                    {"DatastoreStats.siocAggregatedIOPS", "*", "datastore.datastoreIops.average", "false"                    },
                    {"DatastoreStats.VMObservedLatency", "*", "datastore.datastoreVMObservedLatency.latest", "false"         }
                };

                /* VirtualCenter Performance Counters - (Hash counter name to counter ID) - Note that some counter Ids 
                 * change between releases making using the VIM API neccesary to map the right counter ID */
                vmPerfCounters = new[,]
                {
                    // VMware CPU Metrics  (High Elasticity)
                    {"VMStats.cpuReadyPct", "*", "cpu.ready.summation", "false"},
                    {"VMStats.cpuSystemPct", "*", "cpu.system.summation", "false"},
                    // Alarms
                    {"VMStats.cpuUsageMhz", "", "cpu.usagemhz.average", "false"},
                    {"VMStats.cpuUsedPct", "*", "cpu.usage.average", "false"},
                    {"VMStats.cpuSwapWaitPct", "*", "cpu.swapwait.summation", "false"},
                    {"VMStats.idleSec", "*", "cpu.wait.summation", "false"},
                    // VMware Memory Metrics (High Elasticity)
                    {"VMStats.memoryActiveMB", "", "mem.active.average", "false"},
                    {"VMStats.memoryMaximum", "", "mem.consumed.maximum", "false"},
                    {"VMStats.memoryMinimum", "", "mem.consumed.minimum", "false"},
                    {"VMStats.memoryOverhd", "", "mem.overhead.average", "false"},
                    {"VMStats.memoryShared", "", "mem.shared.average", "false"},
                    {"VMStats.memorySwapped", "", "mem.swapped.average", "false"},
                    {"VMStats.memorySwapin", "", "mem.swapin.average", "false"},
                    {"VMStats.memorySwapout", "", "mem.swapout.average", "false"},
                    {"VMStats.memoryCompressed", "", "mem.compressed.average", "false"},
                    {"VMStats.memoryCompressionRate", "", "mem.compressionRate.average", "false"},
                    {"VMStats.memoryDecompressionRate", "", "mem.decompressionRate.average", "false"},
                    {"VMStats.memoryZipped", "", "mem.zipped.latest", "false"},
                    {"VMStats.memoryZipSaved", "", "mem.zipSaved.latest", "false"},
                    {"VMStats.usedSec", "*", "cpu.used.summation", "false"},
                    {"VMStats.cpuLatency", "", "cpu.latency.average", "false"},
                    {"VMStats.diskMaxTotalLatency", "", "disk.maxTotalLatency.latest", "false"},
                    {"VMStats.memoryLatency", "", "mem.latency.average", "false"},
                    {"VMStats.memoryllSwapInRate", "", "mem.llSwapInRate.average", "false"},
                    {"VMStats.memoryllSwapOutRate", "", "mem.llSwapOutRate.average", "false"},
                    {"VMStats.droppedPacketsTotal", "", "net.droppedRx.summation", "false"},
                    {"VMStats.droppedPacketsTotal", "", "net.droppedTx.summation", "false"},
                    // VMWare CPU Metrics (Low Elasticity)
                    {"VMStats.cpuCoStopPct", "", "cpu.costop.summation", "false"},    // Used to provide advisories on CPU Overcommit
                    {"VMStats.cpuIdlePct", "", "cpu.idle.summation", "false"},
                    // VMWare memory metrics (low elasticity)
                    {"VMStats.memoryBalloonPct", "", "mem.vmmemctl.average", "false"},
                    {"VMStats.memoryUsedPct", "*", "mem.consumed.average", "false"},
                    // VMware Disk Metrics (Per Instance - Not averaged)
                    {
                        "VMStats.commandsFailed", "*", "disk.busResets.summation", "false"
                    },
                    {
                        "VMStats.commandsFailed", "*", "disk.commandsAborted.summation", "false"
                    },
                    {"VMDiskStats.kbRead", "*", "virtualDisk.read.average", "true"},
                    {"VMDiskStats.kbWritten", "*", "virtualDisk.write.average", "true"},
                    {"VMDiskStats.readOIO", "*", "virtualDisk.readOIO.latest", "true"},
                    {"VMDiskStats.writeOIO", "*", "virtualDisk.writeOIO.latest", "true"},
                    {"VMDiskStats.reads", "*", "virtualDisk.numberReadAveraged.average", "true"},
                    {"VMDiskStats.writes", "*", "virtualDisk.numberWriteAveraged.average", "true"},
                    {"VMDiskStats.readLatency", "*", "virtualDisk.totalReadLatency.average", "true"},
                    {"VMDiskStats.writeLatency", "*", "virtualDisk.totalWriteLatency.average", "true"},
                    // Non-averaged devices
                    {"VMDiskStats.kbRead", "*", "disk.read.average", "true"},
                    {"VMDiskStats.kbWritten", "*", "disk.write.average", "true"},
                    {"VMDiskStats.reads", "*", "disk.numberRead.summation", "true"},
                    {"VMDiskStats.writes", "*", "disk.numberWrite.summation", "true"},
                    // VMware Network Metrics
                    {"VMNetStats.receiveRate", "*", "net.received.average", "true"},
                    {"VMNetStats.transmitRate", "*", "net.transmitted.average", "true"},
                    {"VMNetStats.packetsRx", "*", "net.packetsRx.summation", "false"},
                    {"VMNetStats.packetsTx", "*", "net.packetsTx.summation", "false"}
                };

                vmDiskPerfCounters = new[,]
                {
                    // Interval 300 VMware disk counters
                    {"VMDiskStats.kbRead", "*", "disk.read.average", "true"},
                    {"VMDiskStats.kbWritten", "*", "disk.write.average", "true"},
                    {"VMDiskStats.reads", "*", "disk.numberRead.summation", "true"},
                    {"VMDiskStats.writes", "*", "disk.numberWrite.summation", "true"}
                };

                _unsupported = "";

                // Both checks run after the arrays are set but before any Hashtable is created, so
                // a bad argument leaves nothing indexed and the exception leaves through the outer
                // catch.
                if ((info == null))
                {
                    throw new ArgumentException("Info array is null, no performance counter data supplied");
                }

                if ((info.Length == 0))
                {
                    throw new ArgumentException("Info array is zero length, no performance counter data supplied");
                }

                // The lookup tables are created per instance; _rvLookup stays empty until the
                // loadReverseLookup calls below.
                _counterTable = new Hashtable();
                _idTable = new Hashtable();
                _rvLookup = new Hashtable();
                _rollupTable = new Hashtable();
                // Example: an entry with groupInfo.key cpu, nameInfo.key usage, rollup average and
                // key 2 stores _counterTable["cpu.usage.average"] = 2, _idTable[2] =
                // "cpu.usage.average" and _rollupTable[2] = average.
                for (var i = 0; (i < info.Length); i++)
                {
                    try
                    {

                        var pci = info[i];
                        // Throws before getUniqueKey reads groupInfo.key or nameInfo.key, so an
                        // entry with missing parts is skipped rather than indexed under a partial
                        // key.
                        sanityCheck(pci);
                        var ukey = getUniqueKey(pci);
                        var key = pci.key;
                        // Indexer assignment rather than Add, so a repeated unique key or id
                        // overwrites the earlier entry instead of throwing.
                        _counterTable[ukey] = key;
                        _idTable[key] = ukey;
                        _rollupTable[key] = pci.rollupType;
                    }
                    catch (Exception e)
                    {
                        // Logs the zero-based position and the message, then moves on to the next
                        // entry.
                        NTrace.error("CT100", TID, ("Failure on ctr #" + (i + (", " + e.Message))));
                    }
                }
            
                // Datastore, pool and host tables are reverse-loaded as built. vmPerfCounters is
                // filtered first, so the VM reverse map and any shrinking reflect only the
                // filtered rows.
                loadReverseLookup(datastoreHostCounters, counterGroup.datastore);
                loadReverseLookup(poolPerfCounters, counterGroup.pool);
                loadReverseLookup(hostPerfCounters, counterGroup.host);
                // Filtering applies when the API level cast to int is at least 2 and the version
                // string does not contain "4.0". Otherwise all 49 VM rows stay, including the four
                // VMDiskStats disk.* rows.
                if (((int)client.getVersionApi() >= 2) && !client.getVersion().Contains("4.0"))
                {
                    var filteredperfCounters = FilteredVmCounters();
                    // FilteredVmCounters creates its result with Array.CreateInstance for string
                    // and two dimensions, so this cast to string[,] succeeds.
                    vmPerfCounters = ((string[,])(filteredperfCounters));
                }

                loadReverseLookup(vmPerfCounters, counterGroup.vm);
                // Recorded only if at least one table row had no matching server counter; the
                // value is the comma-joined key list built by loadReverseLookup.
                if (!String.IsNullOrEmpty(_unsupported))
                {
                    Profile.getInstance().setProperty("Unsupported Ctrs", _unsupported);
                }

            }
            catch (Exception e)
            {
                // Rethrows every failure, including the ArgumentExceptions above, so the caller
                // does not receive an instance when construction fails.
                throw e;
            }
        }
    
  
        /// <summary>
        /// Builds a copy of vmPerfCounters without the rows whose metric contains VMDiskStats and
        /// whose key starts with disk., keeping the other rows in their original order. The output
        /// size is vmPerfCounters rows minus vmDiskPerfCounters rows, 49 - 4 = 45 rows of 4
        /// columns, so it relies on exactly that many rows matching.
        /// </summary>
        private Array FilteredVmCounters()
        {
            var FilteredPerfCounters = Array.CreateInstance(typeof(string),(vmPerfCounters.GetLength(0)-vmDiskPerfCounters.GetLength(0)),vmPerfCounters.GetLength(1));

            // j is the next free output row; it trails i by the number of rows dropped so far.
            var j = 0;
            
            for (var i = 0; (i < vmPerfCounters.GetLength(0)); i++)
            {
                for (var k = 0; (k < vmPerfCounters.GetLength(1)); k++)
                {
                    // The test depends only on i, so it fires at k = 0 before any cell of that row
                    // is copied, and a dropped row writes nothing.
                    if ((((vmPerfCounters[i,0].Contains("VMDiskStats")) && (vmPerfCounters[i,2].StartsWith("disk.")))))
                    {
                        // Cancels the j++ after the inner loop, so a dropped row leaves j
                        // unchanged. Example: rows 41 to 44 are dropped, so row 45
                        // (VMNetStats.receiveRate) is written to output row 41.
                        j--;
                        break;
                    }
                    // SetValue with two indices is used because the result is an untyped Array,
                    // not a string[,] variable.
                    FilteredPerfCounters.SetValue(vmPerfCounters[i, k], j, k);
                }
                j++;
            }
            return FilteredPerfCounters;
        }
    
        

        /* This method results in an exceptions if the 'info' is not formed correctly. */
        private void sanityCheck(PerfCounterInfo pc)
        {
            // Each check throws ArgumentException, which the constructor's per-entry catch logs as
            // CT100 before skipping the entry.
            if ((pc == null))
            {
                throw new ArgumentException("PerfCounterInfo cell is null");
            }

            // getUniqueKey reads groupInfo.key and nameInfo.key, so both objects and their keys
            // must be present.
            if (((pc.groupInfo == null) || (pc.groupInfo.key == null)))
            {
                throw new ArgumentException("PerfCounterInfo has bad groupInfo field");
            }

            if (((pc.nameInfo == null) || (pc.nameInfo.key == null)))
            {
                throw new ArgumentException("PerfCounterInfo has bad nameInfo field");
            }
        }

        /// <summary>
        /// Returns the metric name registered for a counter id in a group. It returns null if that
        /// group has not been loaded or the id has no row in its table. The int id is boxed to
        /// match the int keys loadReverseLookup stores, so Hashtable equality finds it.
        /// </summary>
        public virtual String lookupLorbetiaName(int id, counterGroup group)
        {
            var hs = ((Hashtable)(_rvLookup[group]));
            if ((hs == null))
            {
                return null;
            }
            var lorbetiaKey = ((String)(hs[id]));
            return lorbetiaKey;
        }

        /// <summary>
        /// Returns null for an id that was not in the server's counter list.
        /// </summary>
        public virtual String lookupUKey(int id)
        {
            return ((string)(_idTable[id]));
        }

        /// <summary>
        /// The stored value is a boxed PerfSummaryType. For an unknown id the Hashtable returns
        /// null, and unboxing it to the enum throws NullReferenceException.
        /// </summary>
        public virtual PerfSummaryType lookupRollup(int id)
        {
            return ((PerfSummaryType)(_rollupTable[id]));
        }

        /// <summary>
        /// Throws ArgumentException naming the key when the server did not report it;
        /// buildMetricList relies on this to skip unsupported rows.
        /// </summary>
        public virtual int getCounterId(String ukey)
        {
            if ((_counterTable.ContainsKey(ukey) == false))
            {
                throw new ArgumentException("Missing key \'" + ukey + "\'");
            }
            // The value is the boxed int taken from PerfCounterInfo.key, so this unboxing cast
            // matches its type.
            int counterId = ((int)(_counterTable[ukey]));
            return counterId;
        }

        /// <summary>
        /// Takes the text before the first dot, so HostDiskStats.reads gives HostDiskStats. A name
        /// with no dot makes IndexOf return -1, and Substring then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public virtual String getClassName(String metricName)
        {
            var cls = metricName.Substring(0, metricName.IndexOf("."));
            return cls;
        }

        /// <summary>
        /// Takes the text after the first dot, so VMStats.cpuReadyPct gives cpuReadyPct. With no
        /// dot, IndexOf returns -1, so the start is 0 and the whole name comes back.
        /// </summary>
        public virtual String getFieldName(String metricName)
        {
            var fld = metricName.Substring((metricName.IndexOf(".") + 1));
            return fld;
        }

        // Creates a unique counter identifier
        public static String getUniqueKey(PerfCounterInfo info)
        {
            // Concatenation turns the rollup enum into its name, so group cpu, name usage and
            // rollup average give cpu.usage.average, the form used in column 2 of every table.
            // Callers must make sure groupInfo and nameInfo are non-null, as sanityCheck does.
            var ukey = ((info.groupInfo.key + (("." + (info.nameInfo.key + ("." + info.rollupType))))));
            return ukey;
        }

        /// <summary>
        /// Returns one PerfMetricId for each selected row whose counter the server supports, in
        /// table order. Rows whose key lookup fails are logged as CT110 and left out rather than
        /// stopping the build.
        /// </summary>
        public virtual PerfMetricId[] buildMetricList(counterGroup group, Configuration config)
        {
            String[,] perfCounters;
            String typeStr;
            // Any group value other than host, vm or datastore, including pool, falls through to
            // poolPerfCounters.
            if ((group == counterGroup.host))
            {
                perfCounters = hostPerfCounters;
                typeStr = "Host";
            }
            else
            {
                if ((group == counterGroup.vm))
                {
                    perfCounters = vmPerfCounters;
                    typeStr = "VM";
                }
                else
                {
                    if ((group == counterGroup.datastore))
                    {
                        perfCounters = datastoreHostCounters;
                        typeStr = "Datastore";
                    }
                    else
                    {
                        perfCounters = poolPerfCounters;
                        typeStr = "Pool";
                    }
                }
            }

            var filteredCounters = new ArrayList();
            var selCountersTrace = "";
            // Length of a two-dimensional array counts every cell, so dividing by the 4 columns
            // gives the row count; the pool table's 8 cells give 2 rows.
            var allCounterCount = (perfCounters.Length / 4);
            for (var i = 0; (i < allCounterCount); i++)
            {
                var metric = perfCounters[i, 0];
                // A row is taken when there is no configuration, when config.isSet reports a
                // positive value for the row's class, or when column 3 is the literal "true".
                // String == is an ordinal comparison, so "True" would not match.
                if (((config == null) || ((config.isSet(getClassName(metric)) > 0) || (perfCounters[i, 3] == "true"))))
                {
                    var ukey = perfCounters[i, 2];
                    try
                    {
                        // Throws for an unknown key, sending control to the catch below so that
                        // the row is skipped and nothing is added.
                        var counterId = getCounterId(ukey);
                        counterId = ((int)(_counterTable[ukey]));
                        var newElement = new PerfMetricId();
                        newElement.counterId = counterId;
                        // In the vSphere performance API an instance of "*" asks for every
                        // instance of the counter and "" for the aggregate. This column therefore
                        // chooses between per-device and summary values.
                        newElement.instance = perfCounters[i, 1];
                        filteredCounters.Add(newElement);
                        // Builds a comma-separated trace of key(id) pairs such as
                        // cpu.usage.average(2), which is only emitted at trace level 3.
                        if ((selCountersTrace.Length > 0))
                        {
                            selCountersTrace += ", ";
                        }
                        selCountersTrace += ukey + "(" + counterId + ")";
                    }
                    catch (Exception)
                    {
                        NTrace.error("CT110", TID, ("Unsupported " + (typeStr + (" counter \'" + (ukey + "\'")))));
                    }
                }
            }

            // ToArray with the element type produces a typed PerfMetricId[]; an empty selection
            // yields an empty array, not null.
            var selectedCounters = ((PerfMetricId[])(filteredCounters.ToArray(typeof(PerfMetricId))));
            // Compares selected rows with all rows of the table. For example, a pool table whose
            // class is not enabled logs Selected 0 out of 2 counters, because neither pool row is
            // flagged "true".
            NTrace.post(2, TID, ("MetricList[" + (typeStr + ("]: Selected " + (filteredCounters.Count + (" out of " + (allCounterCount + " counters")))))));
            NTrace.post(3, TID, ("MetricList[" + (typeStr + ("]: " + selCountersTrace))));
            return selectedCounters;
        }

        /// <summary>
        /// The constructor runs this once per group. It keeps rows whose unique key the server
        /// reported and adds the rest to _unsupported. It stores the id-to-name map in
        /// _rvLookup[group], and only when some rows were missing replaces that group's field with
        /// a smaller array of the kept rows in their original order.
        /// </summary>
        protected void loadReverseLookup(String[,] counterNames, counterGroup group)
        {
            var goodCounters = new ArrayList();
            var allCounterCount = (counterNames.Length / 4);
            // If two rows share a unique key, the later row's metric name overwrites the earlier
            // one for that id. Two rows with the same name and different keys both map to that
            // name.
            var okeys = new Hashtable();
            for (var i = 0; (i < allCounterCount); i++)
            {
                var ukey = counterNames[i, 2];
                if (_counterTable.Contains(ukey))
                {
                    var id = ((int)(_counterTable[ukey]));
                    okeys[id] = counterNames[i, 0];
                    goodCounters.Add(new String[]
                    {
                        counterNames[i, 0],
                        counterNames[i, 1],
                        counterNames[i, 2],
                        counterNames[i, 3]
                    });
                }
                else
                {
                    // Logged at trace level 3 for each missing row, with the group, the key and
                    // the metric name it would have fed.
                    NTrace.post(3, TID, ("VMware missing " + (group + (" counter \'" + (ukey + ("\' [" + (counterNames[i, 0] + "]")))))));
                    // Adds the separator only once the list already has an entry, so three missing
                    // keys produce a, b, c with no leading comma.
                    if ((!String.IsNullOrEmpty(_unsupported)))
                    {
                        _unsupported += ", ";
                    }
                    _unsupported += ukey;
                }
            }

            // Stored even when empty, so lookupLorbetiaName returns null for an unknown id because
            // the id is absent, not because the group map is missing.
            _rvLookup[group] = okeys;
            // When every row matched, the original array is kept as it is and no copy is made.
            if ((goodCounters.Count == allCounterCount))
            {
                return;
            }
            // Example: if 2 of 45 filtered VM rows are missing, a 43-by-4 array is built and
            // assigned to vmPerfCounters, so buildMetricList no longer sees those rows.
            var newCounters = new String[goodCounters.Count, 4];
            for (var i = 0; (i < goodCounters.Count); i++)
            {
                var strs = ((String[])(goodCounters[i]));
                newCounters[i, 0] = strs[0];
                newCounters[i, 1] = strs[1];
                newCounters[i, 2] = strs[2];
                newCounters[i, 3] = strs[3];
            }

            var selectedGroup = group;
            // Writes the shrunk array back to the field that matches the group; each of the four
            // enum values has its own case.
            switch (selectedGroup)
            {
                case counterGroup.datastore:
                    datastoreHostCounters = newCounters;
                    break;
                case counterGroup.host:
                    hostPerfCounters = newCounters;
                    break;
                case counterGroup.pool:
                    poolPerfCounters = newCounters;
                    break;
                case counterGroup.vm:
                    vmPerfCounters = newCounters;
                    break;
            }
        }
    }
}
