namespace Cyleno.EMS.Core.Data.Model
{
    public interface IBusinessView
    {
        /// <summary> unique identifier, related to us</summary>
        string ID { get; }

        /// <summary> returns name</summary>
        string Name { get; }
        
        /// <summary> true to include it into monitoring, false to exclude </summary>
        bool Checked { get; }
        /// <summary>
        /// returns true if the element being split to standalone Hosts
        /// </summary>
        bool Split { get; }

        /// <summary>
        /// Split state depends on whether splitting is enabled.
        /// </summary>
        bool IsSplit( bool splitEnabled );

        /// <summary> returns true if this element is included into monitoring, false otherwise </summary>
        bool Monitored { get; }
        
        /// <summary> returns number of child elements or -1 if it is unsupported by platform </summary>
        int ObjectCount { get; }

        /// <summary>
        /// path is not just a parent's path + my name, it's a path in current view configuration
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Callers use this to pick the concrete type to cast to, for example Host or Cluster.
        /// </summary>
        DataType GetDataType();
    }
}
