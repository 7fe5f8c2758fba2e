/*
 * Holds the event-log source name used by PerfAggregator, plus default sampling intervals in
 * milliseconds paired with the registry value names that can override them.
 */
namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    public class Constants
    {
        public const string EVENT_SOURCE = "Cyleno Managed Module";
        /// <summary>
        /// Settings repeats these numbers and registry names as its own literals, so editing them
        /// here does not change what Settings reads.
        /// </summary>
        public const int CPU_SCHEDULING_SAMPLE_INTERVAL = 50000;
        public const int CSV_SAMPLE_INTERVAL = 60000;
        public const int VMCPU_SAMPLE_INTERVAL = 70000;
        public const int VMNET_SAMPLE_INTERVAL = 75000;
        public const int VMSTORAGE_SAMPLE_INTERVAL = 83000;
        public const int SDK_SAMPLE_INTERVAL = 300000;

        public const string REGNAME_CPU_SCHEDULING_SAMPLE_INTERVAL = "CPUDispatchSampleRate";
        public const string REGNAME_CSV_SAMPLE_INTERVAL = "CSVSampleRate";
        public const string REGNAME_VMCPU_SAMPLE_INTERVAL = "VMCPUSampleRate";
        public const string REGNAME_VMNET_SAMPLE_INTERVAL = "VMNetSampleRate";
        public const string REGNAME_VMSTORAGE_SAMPLE_INTERVAL = "VMDiskSampleRate";
        public const string REGNAME_SDK_SAMPLE_INTERVAL = "SDKSampleRate";

    }
}
