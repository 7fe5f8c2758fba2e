namespace Cyleno.Visualization.Library.Common.SCOM
{
    /// <summary>Names of the data types and the entity class that the dashboard components exchange.</summary>
    public static class SCOMMPConstants
    {
        public const string SystemEntityFQN = "System.Library!System.Entity";
        public const string SystemEntity = "mpinstance://" + SystemEntityFQN;
        public const string SystemEntityXSD = "xsd://Cyleno.Visualization.Library!HeatmapWidgetType/SystemEntity";
        public const string ValueDefinitionXSD = "xsd://Cyleno.Visualization.Library!DataSourceTypes/ValueDefinition";
        /// <summary>
        /// The example host builds objects of this type that carry only a FullyQualifiedName, to
        /// name a class.
        /// </summary>
        public const string BaseManagementPackTypeXSD = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.OperationalDataTypes/BaseManagementPackType";
        public const string ManagementPackTypeXSD = "xsd://Microsoft.SystemCenter.Visualization.OperationalDataTypes/ManagementPackType";
        public const string ManagementPackTypeWithIconXSD = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.OperationalDataTypes/ManagementPackTypeWithIcon";
        public const string MPInstanceWithRecursionLevelXSD = "xsd://Cyleno.Visualization.Library!DiagramWidgetType/MPInstanceWithRecursionLevel";
    }
}
