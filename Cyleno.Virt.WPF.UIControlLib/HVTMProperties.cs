namespace Cyleno.Virt.WPF.UIControlLib
{
    /// <summary>The keys of the rows that the Hyper-V task manager shows.</summary>
    public enum HVTMProperties
    {
        Host,
        Memory,
        Processor,
        Core,
        Logical,
        Cluster,
        ClusterName
    }
}
