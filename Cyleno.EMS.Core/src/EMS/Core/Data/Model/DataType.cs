namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// Kind of a topology element.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Values match the kinds returned by GetDataType.
        /// </summary>
        TopologyContainer = 0,
        Cluster = 1,
        Host = 2,
        DatastoreContainer = 3,

        /// <summary>
        /// The container stands for the target and has no stored data of its own.
        /// </summary>
        Container = TopologyContainer,
        Target = TopologyContainer,
        Undefined = TopologyContainer
    }
}
