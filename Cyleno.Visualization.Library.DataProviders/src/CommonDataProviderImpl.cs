/*
 * Serves widget data requests against a management group by turning SDK objects and data-warehouse
 * stored-procedure results into data objects of the shared data model. InitUnityDependencies must
 * run first: it supplies the connection manager and data context, and the connection is opened
 * lazily from them and cached in a field. Warehouse-backed calls build compact XML strings as
 * parameters, run a stored procedure and map the result columns by position into data objects.
 * SDK-backed calls read entities, classes, relationships, monitors and performance readers
 * directly. Several methods register missing data types in the shared data model on first use, so
 * later calls reuse those definitions.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Microsoft.EnterpriseManagement.Presentation.DataProviders;
using Microsoft.EnterpriseManagement.Warehouse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.EMS.Common.Logging;
using Functional = Cyleno.MP.Toolkit.Functional.Functional;

namespace Cyleno.Visualization.Library.DataProviders
{
   /// <summary>
   /// Each public method opens its own queries and builds a fresh result collection; the only state
   /// kept between calls is the injected dependencies and the cached connection.
   /// </summary>
   public class CommonDataProviderImpl : Automation.ICommonDataProvider
   {
      /// <summary>
      /// Type identifier used to obtain this class's logger from the logging provider.
      /// </summary>
      private static readonly ITid TID = Tid<CommonDataProviderImpl>.Instance;
      private static readonly ILogger Logger = LoggingProvider.Instance.GetLogger(TID);
      /// <summary>
      /// Cached connection, filled on first access of ManagementGroupConnection and reused for the
      /// lifetime of this instance.
      /// </summary>
      private ManagementGroup _managementGroup;

      /// <summary>
      /// Holds the connection manager and data context that nearly every member dereferences, so it
      /// must be set before any public call.
      /// </summary>
      private Automation.IUnityDependencies _unityDependencies;

      /// <summary>
      /// Instances are created only inside this assembly, which must follow construction with
      /// InitUnityDependencies.
      /// </summary>
      internal CommonDataProviderImpl(){}
      /// <summary>
      /// Rejects null so that a missing dependency fails here, with the parameter name, rather than
      /// later as a NullReferenceException deep inside a data call.
      /// </summary>
      internal void InitUnityDependencies(Automation.IUnityDependencies unityDependencies)
      {
         if(unityDependencies == null)
         {
            throw new ArgumentNullException("unityDependencies");
         }

         _unityDependencies = unityDependencies;
      }


      public Microsoft.EnterpriseManagement.Presentation.Security.IOMConnectionManager ConnectionManager
      {
         get
         {
            // Delegates to the injected dependencies; ManagementGroupConnection uses it together
            // with DataContext's default session ticket to open the connection.
            return _unityDependencies.ConnectionManager;
         }
      }

      public Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataCommandContext DataContext
      {
         get
         {
            // Supplies the data model through which every result type is looked up, created and
            // instantiated.
            return _unityDependencies.DataContext;
         }
      }
      /// <summary>
      /// Data model type name for hierarchy nodes; SerializeToHierarchyNode registers it with Data
      /// and Children properties when the model does not know it yet.
      /// </summary>
      internal const string HierarchyNodeXSD = "xsd://Cyleno.Visualization.Library!DataSourceTypes/HierarchyNode";
      /// <summary>
      /// The remaining type names below are used as element types, and with a trailing "[]" as
      /// collection types, for the results built further down.
      /// </summary>
      private const string BaseManagementPackTypeXSD = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.OperationalDataTypes/BaseManagementPackType";
      private const string PerfCounterDescriptionType = "xsd://Cyleno.Visualization.Library!HeatmapWidgetType/PerfCounterDescription";
      private const string ManagementPackTypeRelationshipsClassesType = "xsd://Cyleno.Visualization.Library!HeatmapWidgetType/ManagementPackTypeRelationshipsClasses";
      private const string CapacityPlanningForecastType = "xsd://Cyleno.Visualization.Library!CapacityPlanningWidget/CapacityPlanningForecast";
      
      /// <summary>
      /// Builds XML descriptions of the target entities and selected aspects, runs the forecast
      /// stored procedure, checks the license entry embedded in its XML result and flattens the
      /// forecast rows into one data object per entity and aspect pair that has a row. When the
      /// procedure returns no XML string, the result is the empty typed collection.
      /// </summary>
      public IDataObjectCollection GetCapacityPlanningForecast(IList<Guid> entityIds, IDataObjectCollection aspects, DateTime dateFrom, DateTime horisont)
      {
         // A data-warehouse handle is fetched on each call, through the lazily opened connection.
         DataWarehouse DW = ManagementGroupConnection.Reporting.GetDataWarehouse();

         // Create 'objects' representing targer node collection
         XElement objects = new XElement("Objects");
         // Produces, for example, two entities as <Objects><Object
         // Use="Containment">id1</Object><Object Use="Containment">id2</Object></Objects>.
         for (int i = 0; i < entityIds.Count; i++)
         {
            objects.Add(new XElement("Object", new XAttribute("Use", "Containment"), entityIds[i].ToString()));
         }
         // Materialized once because the aspects are walked twice: here for the XML and again for
         // aspectIds after the call returns.
         var selectedAspectsList = aspects.ToList();
         // Create 'aspects' representing selected aspect collection
         XElement selectedAspects = new XElement("SelectedAspects");
         // Each aspect becomes one SelectedAspect element whose AspectId and ObjectName come from
         // its Metric child object.
         for (int i = 0; i < selectedAspectsList.Count; i++)
         {
            var metric = selectedAspectsList[i].Property<IDataObject>("Metric");
            // A missing Threshold is sent as "0" and a missing IsFloorThreshold as "false", so
            // every SelectedAspect element carries all four attributes.
            var t = (selectedAspectsList[i]["Threshold"] ?? "0").ToString();
            var ifloor = (selectedAspectsList[i]["IsFloorThreshold"] ?? "false").ToString();
            selectedAspects.Add(new XElement("SelectedAspect",
               new XAttribute("AspectId", metric["TargetElementId"]),
               new XAttribute("ObjectName", metric["ObjectName"]),
               new XAttribute("Threshold", t),
               new XAttribute("IsFloorThreshold", ifloor)
               ));
         }

         StoredProcedureParameterCollection performanceForecastParams = new StoredProcedureParameterCollection
         {
            new StoredProcedureParameter("mg", ManagementGroupConnection.Id),
            new StoredProcedureParameter("Objects", objects.ToString(SaveOptions.DisableFormatting)),
            new StoredProcedureParameter("SelectedAspect", selectedAspects.ToString(SaveOptions.DisableFormatting)),
            new StoredProcedureParameter("DateFrom", dateFrom),
            new StoredProcedureParameter("Horisont", horisont)
         };

         IDataObjectCollection capacityPlanningForecast = this.DataContext.DataModel.CreateCollection(CapacityPlanningForecastType + "[]");

         // The procedure's answer is expected as a single XML string in the first cell of the
         // first row; TryGetResultXml extracts and parses it.
         var resultSet = DW.GetDataWarehouseData("sdk.Cyleno_VE_Widget_PerformanceForecastGet", performanceForecastParams, 3000000);

         if (TryGetResultXml(resultSet, out XElement resultXml))
         {
            // Runs before any parsing, so a failed license check surfaces as a
            // DataProviderException instead of a partial forecast.
            CheckLicenseEntry(resultXml);

            // Rebuilds the aspect ids in the same order as selectedAspectsList; a TargetElementId
            // that is not GUID text makes the Guid constructor throw a FormatException here.
            IList<Guid> aspectIds = selectedAspectsList.Select(aspect => new Guid(aspect.Property<IDataObject>("Metric")["TargetElementId"].ToString())).ToList();

            // Entity and aspect order here decides the order of objects in the returned
            // collection.
            ParsePerformanceForecast(resultXml, entityIds, aspectIds, capacityPlanningForecast, dateFrom);
         }

         return capacityPlanningForecast;
      }

      /// <summary>
      /// Returns false, with resultXml null, when there is no result set, no rows, or a first cell
      /// that is not a string; malformed XML text is not caught, so XElement.Parse's exception
      /// propagates.
      /// </summary>
      private bool TryGetResultXml(ResultSet resultSet, out XElement resultXml)
      {
         resultXml = null;

         if (resultSet != null && resultSet.Results.Count > 0)
         {
            // Only cell [0][0] is read; further rows and columns are ignored.
            if (resultSet.Results[0][0] is string forecastXml)
            {
               resultXml = XElement.Parse(forecastXml);
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Reads one ForecastRow element's attributes into typed fields; an attribute that is missing
      /// or fails conversion yields the type's default, false or 0 or Guid.Empty, rather than an
      /// exception.
      /// </summary>
      private sealed class ForecastRowWrapper
      {
         public readonly Attr<Guid> EntityId;
         public readonly Attr<Guid> AspectId;

         public readonly Attr<bool> IsAchieved;

         public readonly Attr<bool> WillBeAchievedMin;
         public readonly Attr<bool> WillBeAchievedMax;
         public readonly Attr<bool> WillBeAchieved;

         public readonly Attr<int> DaysTillThresholdMin;
         public readonly Attr<int> DaysTillThresholdMax;
         public readonly Attr<int> DaysTillThreshold;

         public readonly Attr<int> PointsCount;

         /// <summary>
         /// Each attribute is read once, here, and its converted value is stored; the wrapper never
         /// rereads the XML.
         /// </summary>
         public ForecastRowWrapper(XElement forecastRowXml)
         {
            IsAchieved = new Attr<bool>(forecastRowXml, "IsAchieved", Str10ToBool);

            EntityId = new Attr<Guid>(forecastRowXml, "ManagedEntityRowGuid", StrToGuid);
            AspectId = new Attr<Guid>(forecastRowXml, "AspectGuid", StrToGuid);

            DaysTillThresholdMin = new Attr<int>(forecastRowXml, "DaysTillThresholdMin", StrToInt);
            DaysTillThresholdMax = new Attr<int>(forecastRowXml, "DaysTillThresholdMax", StrToInt);
            DaysTillThreshold = new Attr<int>(forecastRowXml, "DaysTillThreshold", StrToInt);

            WillBeAchievedMin = new Attr<bool>(forecastRowXml, "WillBeAchievedMin", Str10ToBool);
            WillBeAchievedMax = new Attr<bool>(forecastRowXml, "WillBeAchievedMax", Str10ToBool);
            WillBeAchieved = new Attr<bool>(forecastRowXml, "WillBeAchieved", Str10ToBool);

            PointsCount = new Attr<int>(forecastRowXml, "PointsCount", StrToInt);

            Validate();
         }

         public void Validate()
         {
         }

         /// <summary>
         /// Accepts only the literal text "0" or "1"; anything else, including "true", throws
         /// InvalidCastException, which Attr catches and records as invalid.
         /// </summary>
         private static bool Str10ToBool(string val)
         {
            if (string.Equals("0", val, StringComparison.OrdinalIgnoreCase))
            {
               return false;
            }
            if (string.Equals("1", val, StringComparison.OrdinalIgnoreCase))
            {
               return true;
            }
            throw new InvalidCastException();
         }

         /// <summary>
         /// Throwing InvalidCastException on a failed parse is what Attr's catch expects; for
         /// example "12" gives 12, while "1.5" or an empty string is marked invalid and reads as 0.
         /// </summary>
         private static int StrToInt(string val)
         {
            if (Int32.TryParse(val, out int intValue))
            {
               return intValue;
            }
            throw new InvalidCastException();
         }

         /// <summary>
         /// Same contract as the other converters: any text Guid.TryParse rejects becomes
         /// InvalidCastException.
         /// </summary>
         private static Guid StrToGuid(string val)
         {
            if (Guid.TryParse(val, out Guid guidValue))
            {
               return guidValue;
            }
            throw new InvalidCastException();
         }

         /// <summary>
         /// Wraps one named attribute of an element with its converted value and flags saying
         /// whether it was absent or unparsable.
         /// </summary>
         internal class Attr<T>
         {
            private readonly XElement Xml;
            public readonly string Name;
            public readonly Func<string, T> TryConvert;

            /// <summary>
            /// Nullable so that IsMissing and IsInvalid can tell "not evaluated" apart from false;
            /// the constructor always evaluates them, so after construction both hold values.
            /// </summary>
            public bool? isMissing;
            public bool? isInvalid;

            public T attrValue;

            /// <summary>
            /// The conversion runs eagerly in the constructor, so Value is fixed from this point
            /// on.
            /// </summary>
            internal Attr(XElement xml, string name, Func<string, T> tryConvert)
            {
               Xml = xml;
               Name = name;
               TryConvert = tryConvert;
               // TryGetValue already leaves val at default on failure; the reassignment just makes
               // that explicit.
               if (!TryGetValue(out attrValue))
               {
                  attrValue = default(T);
               }
            }

            /// <summary>
            /// Throws InvalidOperationException only while isMissing is unset, which cannot happen
            /// after the constructor has run.
            /// </summary>
            public bool IsMissing
            {
               get
               {
                  if (isMissing.HasValue)
                  {
                     return isMissing.Value;
                  }
                  throw new InvalidOperationException();
               }
            }

            public bool IsInvalid
            {
               get
               {
                  if (isInvalid.HasValue)
                  {
                     return isInvalid.Value;
                  }
                  throw new InvalidOperationException();
               }
            }

            public T Value
            {
               get
               {
                  return attrValue;
               }
            }

            /// <summary>
            /// Sets isMissing from the attribute's presence and clears isInvalid before converting,
            /// then reports success only when the attribute exists and converted; for example a
            /// missing attribute gives isMissing true, isInvalid false and a false result.
            /// </summary>
            private bool TryGetValue(out T val)
            {
               val = default(T);
               XAttribute xAttribute = Xml.Attribute(Name);
               isMissing = xAttribute == null;
               isInvalid = false;
               if (!isMissing.Value)
               {
                  try
                  {
                     // Only InvalidCastException is caught, so a converter throwing any other
                     // exception aborts construction of the whole row wrapper.
                     val = TryConvert(xAttribute.Value);
                  }
                  catch (InvalidCastException)
                  {
                     isInvalid = true;
                  }
               }
               return !isMissing.Value && !isInvalid.Value;
            }

            /// <summary>
            /// Lets an Attr be used where its value is expected; ParsePerformanceForecast compares
            /// PointsCount to ints this way.
            /// </summary>
            public static implicit operator T(Attr<T> attr)
            {
               return attr.Value;
            }

            public override string ToString()
            {
               return Value.ToString();
            }

            /// <summary>
            /// Hash and string form follow the converted value only, not the attribute name or
            /// flags.
            /// </summary>
            public override int GetHashCode()
            {
               return Value.GetHashCode();
            }
         }
      }

      /// <summary>
      /// Searches the whole result for the first LicenseCheck element and throws
      /// DataProviderException only when its Succeed attribute exists, parses as a boolean and is
      /// false.
      /// </summary>
      private static void CheckLicenseEntry(XElement performanceForecast)
      {
         var licenseElem = performanceForecast.Descendants("LicenseCheck").FirstOrDefault();
         XAttribute succeedAttrib = null;
         if (null != licenseElem)
         {
            var bEnough = true;
            // Short-circuit order matters: the attribute must exist before TryParse runs, and
            // !bEnough is tested only after a successful parse, so an unparsable Succeed value
            // such as "no" lets the forecast through.
            if ((succeedAttrib = licenseElem.Attribute("Succeed")) != null && System.Boolean.TryParse(succeedAttrib.Value, out bEnough) && !bEnough)
            {
               // The exception text is the Message attribute's value, or an empty string when that
               // attribute is absent.
               throw new DataProviderException(Functional.IfNotNull(licenseElem.Attribute("Message"), c => c.Value) ?? string.Empty);
            }
         }
      }

      /// <summary>
      /// Matches forecast rows to each requested entity and aspect pair and adds one forecast
      /// object per pair that has a row; pairs without a row are left out, not filled with
      /// defaults.
      /// </summary>
      private void ParsePerformanceForecast(XElement performanceForecast, IList<Guid> entityIds, IList<Guid> aspectIds, 
         IDataObjectCollection capacityPlanningForecast, DateTime dateFrom)
      {
         IDataModel dataModel = this.DataContext.DataModel;
         // Keeps only rows whose RowType is "A"; each ForecastRow is expected to carry RowType,
         // since the attribute's Value is read without a null check.
         var forecastRows = performanceForecast.Descendants("ForecastRow").Where(row => row.Attribute("RowType").Value == "A")
            .Select(row => new ForecastRowWrapper(row))
            .ToList();

         for (int entityIndex = 0; entityIndex < entityIds.Count; entityIndex++)
         {
            Guid entityId = entityIds[entityIndex];
            for (int aspectIndex = 0; aspectIndex < aspectIds.Count; aspectIndex++)
            {
               Guid aspectId = aspectIds[aspectIndex];
               // When several rows match the same pair, only the first in document order is used.
               // The scan is linear, so the cost grows with entities times aspects times rows.
               var aspectForecast = forecastRows.FirstOrDefault(row => row.EntityId.Value == entityId && row.AspectId.Value == aspectId);
               if (aspectForecast != null)
               {
                  capacityPlanningForecast.Add(dataModel.BuildDataObject(CapacityPlanningForecastType, (c) =>
                  {
                     c.Prop("ManagedEntityId", entityId.ToString());
                     c.Prop("AspectElementId", aspectId.ToString());
                     // Two or fewer sampled points are not flagged; one point or fewer is, and a
                     // missing or invalid PointsCount reads as 0, which also counts as not enough
                     // data.
                     c.Prop("NotEnoughData", aspectForecast.PointsCount <= 1);
                     // Compares the point count with the whole days elapsed since dateFrom, less
                     // one; for example, dateFrom 30.5 days ago gives Days 30, so 29 or more
                     // points count as a full history.
                     c.Prop("FullDataHistory", aspectForecast.PointsCount >= (DateTime.UtcNow - dateFrom).Days - 1);
                     c.Prop("IsAchieved", aspectForecast.IsAchieved.Value);
                     c.Prop("DaysTillThresholdMin", aspectForecast.DaysTillThresholdMin.Value);
                     c.Prop("DaysTillThresholdMax", aspectForecast.DaysTillThresholdMax.Value);
                     c.Prop("DaysTillThreshold", aspectForecast.DaysTillThreshold.Value);
                     c.Prop("WillBeAchievedMin", aspectForecast.WillBeAchievedMin.Value);
                     c.Prop("WillBeAchievedMax", aspectForecast.WillBeAchievedMax.Value);
                     c.Prop("WillBeAchieved", aspectForecast.WillBeAchieved.Value);
                  }));
               }
            }
         }
      }

      /// <summary>
      /// Builds the topology for each entity separately and merges the results into the first
      /// entity's collection; an empty id list yields null rather than an empty collection.
      /// </summary>
      public IDataObjectCollection GetDiagramTopologyData(IList<Guid> entityIds, int hops)
      {
         IDataObjectCollection diagramData = null;

         for (int i = 0; i < entityIds.Count; i++)
         {
            IDataObjectCollection previousData = GetDiagramTopologyDataForEntity(entityIds[i], hops);

            // The first collection is reused as the accumulator, so later entities' objects are
            // appended to that instance.
            if (diagramData == null)
            {
               diagramData = previousData;
            }
            else
            {
               foreach (var obj in previousData)
                  diagramData.Add(obj);
            }
         }

         return diagramData;
      }

      /// <summary>
      /// Loads the entity, explores its topology up to the given number of hops and hands the
      /// topology to a visitor that converts it into diagram data objects.
      /// </summary>
      private IDataObjectCollection GetDiagramTopologyDataForEntity(Guid entityId, int hops)
      {
         MonitoringObject entity = this.ManagementGroupConnection.EntityObjects.GetObject<MonitoringObject>(entityId, ObjectQueryOptions.Default);

         var topologyExplorer = new MonitoringObjectTopologyExplorer(hops);
         var topology = topologyExplorer.GetTopology(entity, TraversalDepth.OneLevel);

         var topologyVisitor = new TopologyVisitor(this.DataContext.DataModel);
         var diagramData = topologyVisitor.BuildDiagramData(topology);

         return diagramData;
      }

      /// <summary>
      /// Returns one binary-image data object per requested name, in input order; each entry must
      /// provide ManagementPackName and ImageName as strings.
      /// </summary>
      public IDataObjectCollection GetIcon(IDataObjectCollection imageNames)
      {
         IDataModel dataModel = this.DataContext.DataModel;
         IDataObjectCollection images = dataModel.CreateCollection();

         foreach (IDataObject imageName in imageNames)
         {
            IDataObject image = DataProvidersCommon.ImageToBinaryImage(dataModel,
               GetImage((string)imageName["ManagementPackName"], (string)imageName["ImageName"]));
            images.Add(image);
         }

         return images;
      }

      /// <summary>
      /// Resolves the management pack by name, finds the image resource in it and reads the
      /// resource bytes in a single Read call.
      /// </summary>
      private byte[] GetImage(string mpName, string imageName)
      {
         ManagementGroup mg = this.ManagementGroupConnection;
         ManagementPack mp = mg.GetManagementPackByName(mpName);

         ManagementPackImage managementPackImage;
         try
         {
            managementPackImage = mp.GetResource<ManagementPackImage>(imageName);
         }
         catch (Exception ex)
         {
            // Failures of the resource lookup are rethrown with the pack name and image id,
            // keeping the original exception as the inner one.
            throw new Exception($"Cannot get Image Resource. ManagementPack: \"{mpName}\", ID: \"{imageName}\"", ex);
         }

         var resourceStream = mg.Resources.GetResourceData(managementPackImage.Id);
         long numBytes = resourceStream.Length;
         byte[] bytes = new byte[numBytes];
         // Only one Read is attempted; if it returns fewer bytes than the stream's length, the
         // method returns null instead of a partial buffer.
         var numBytesRead = resourceStream.Read(bytes, 0, (int)numBytes);
         if (numBytesRead != numBytes)
         {
            bytes = null;
         }
         return bytes;
      }

      /// <summary>
      /// Runs the license check first and then two warehouse queries over the same target-entity
      /// XML, one for health-state counts per group and one for resource usage per group, combining
      /// both collections in a single Data object.
      /// </summary>
      public IDataObject GetInfrastructureSummaryData(IEnumerable<Guid> targetEntitiesIds, IDataObject objects, bool include50State)
      {
         // Throws DataProviderException when the license procedure returns any row, so neither
         // summary query runs in that case.
         CheckLicense();
         IDataModel dataModel = this.DataContext.DataModel;
         // The request object is expected to carry HealthStatus and ResourceUsage collections;
         // each of their entries defines a named group of classes.
         IEnumerable<IDataObject> healthStatusObjects = (IEnumerable<IDataObject>)objects["HealthStatus"];
         IEnumerable<IDataObject> resourceUsageObjects = (IEnumerable<IDataObject>)objects["ResourceUsage"];

         // Built once and shared by both queries so they cover the same entity set.
         string itemsXml = GetItemsXml(targetEntitiesIds);

         IEnumerable<IDataObject> healthStatusData = GetHealthStatusData(itemsXml, healthStatusObjects, include50State);
         IEnumerable<IDataObject> resourceUsageData = GetResourceUsageData(itemsXml, resourceUsageObjects);

         // The Data type is registered in the shared data model on first use and found by name on
         // later calls.
         IDataType type = dataModel.Types.FirstOrDefault(t => t.Name == "xsd://Cyleno.Visualization.Library!InfrastructureSummaryWidgetType/Data");
         if (type == null)
         {
            type = dataModel.Types.Create("xsd://Cyleno.Visualization.Library!InfrastructureSummaryWidgetType/Data");
            type.Properties.Create("HealthStatus", typeof(IDataObjectCollection));
            type.Properties.Create("ResourceUsage", typeof(IDataObjectCollection));
         }

         IDataObject instance = dataModel.CreateInstance(type);
         instance["HealthStatus"] = healthStatusData;
         instance["ResourceUsage"] = resourceUsageData;

         return instance;
      }

      /// <summary>
      /// Sends the item XML and a group-to-class XML to the state-summary procedure, then emits one
      /// object per requested group in request order, using zero counts when the procedure returned
      /// no row for a group.
      /// </summary>
      private IEnumerable<IDataObject> GetHealthStatusData(string itemsXml, IEnumerable<IDataObject> healthStatusObjects, bool include50State)
      {
         DataWarehouse DW = this.ManagementGroupConnection.Reporting.GetDataWarehouse();
         IDataModel dataModel = this.DataContext.DataModel;

         string healthStatusXml = GetHealthStatusXml(healthStatusObjects);

         StoredProcedureParameterCollection parameterCollection = new StoredProcedureParameterCollection{
            new StoredProcedureParameter("ItemsXml", itemsXml),
            new StoredProcedureParameter("DataXml", healthStatusXml),
            new StoredProcedureParameter("Include50State", (include50State ? 1 : 0))
         };

         // Each result row is matched to a group by its first column, which must equal the group's
         // Name exactly.
         var resultSet = DW.GetDataWarehouseData("sdk.Cyleno_VE_Widget_StateSummaryByGroupGet", parameterCollection, 3000000);

         IDataType type = dataModel.Types.FirstOrDefault(t => t.Name == "xsd://Cyleno.Visualization.Library!InfrastructureSummaryWidgetType/HealthStatusData");
         if (type == null)
         {
            type = dataModel.Types.Create("xsd://Cyleno.Visualization.Library!InfrastructureSummaryWidgetType/HealthStatusData");
            type.Properties.Create("Name", typeof(string));
            type.Properties.Create("Count", typeof(int));
            type.Properties.Create("Success", typeof(int));
            type.Properties.Create("Warning", typeof(int));
            type.Properties.Create("Critical", typeof(int));
            type.Properties.Create("MaintenanceMode", typeof(int));
            type.Properties.Create("Unmonitored", typeof(int));
         }

         IDataObjectCollection dataCollection = dataModel.CreateCollection();

         foreach (IDataObject obj in healthStatusObjects)
         {
            string name = (string)obj["Name"];
            // Matching is case-sensitive and takes the first row with that name, so groups sharing
            // a name receive the same counts.
            var result = resultSet.Results.FirstOrDefault(r => (string)r[0] == name);
            if (result != null)
            {
               IDataObject instance = dataModel.CreateInstance(type);
               instance["Name"] = name;
               // Column layout: [1] success, [2] critical, [3] warning, [4] and [6] summed as
               // unmonitored, [5] maintenance mode; every column must hold a boxed int for these
               // casts.
               instance["Success"] = (int)result[1];
               instance["Warning"] = (int)result[3];
               instance["Critical"] = (int)result[2];
               instance["MaintenanceMode"] = (int)result[5];
               // For example a row ("Web", 10, 1, 2, 3, 0, 4) gives Success 10, Critical 1,
               // Warning 2, MaintenanceMode 0 and Unmonitored 4 + 3 = 7.
               instance["Unmonitored"] = (int)result[6] + (int)result[4];
               dataCollection.Add(instance);
            }
            else
            {
               IDataObject instance = dataModel.CreateInstance(type);
               instance["Name"] = name;
               instance["Success"] = 0;
               instance["Warning"] = 0;
               instance["Critical"] = 0;
               instance["MaintenanceMode"] = 0;
               instance["Unmonitored"] = 0;
               dataCollection.Add(instance);
            }
         }
         
         return dataCollection;
      }

      /// <summary>
      /// Runs the performance-summary procedure for the same items and emits one Name, Value and
      /// Total object per requested group in request order.
      /// </summary>
      private IEnumerable<IDataObject> GetResourceUsageData(string itemsXml, IEnumerable<IDataObject> resourceUsageObjects)
      {
         DataWarehouse DW = this.ManagementGroupConnection.Reporting.GetDataWarehouse();
         IDataModel dataModel = this.DataContext.DataModel;

         string resourceUsageXml = GetResourceUsageXml(resourceUsageObjects);

         StoredProcedureParameterCollection parameterCollection = new StoredProcedureParameterCollection{
            new StoredProcedureParameter("ItemsXml", itemsXml),
            new StoredProcedureParameter("DataXml", resourceUsageXml)
         };

         var resultSet = DW.GetDataWarehouseData("sdk.Cyleno_VE_Widget_PerfSummaryByGroupGet", parameterCollection, 3000000);

         IDataType type = dataModel.Types.FirstOrDefault(t => t.Name == "xsd://Cyleno.Visualization.Library!InfrastructureSummaryWidgetType/ResourceUsageData");
         if (type == null)
         {
            type = dataModel.Types.Create("xsd://Cyleno.Visualization.Library!InfrastructureSummaryWidgetType/ResourceUsageData");
            type.Properties.Create("Name", typeof(string));
            type.Properties.Create("Total", typeof(double));
            type.Properties.Create("Value", typeof(double));
         }

         IDataObjectCollection dataCollection = dataModel.CreateCollection();

         foreach (IDataObject obj in resourceUsageObjects)
         {
            string name = (string)obj["Name"];
            // Matched on the first column by exact, case-sensitive name, as in
            // GetHealthStatusData.
            var result = resultSet.Results.FirstOrDefault(r => (string)r[0] == name);
            if (result != null)
            {
               IDataObject instance = dataModel.CreateInstance(type);
               instance["Name"] = name;
               // Column [1] is the value and [2] the total; both must be boxed doubles.
               instance["Total"] = (double)result[2];
               instance["Value"] = (double)result[1];
               dataCollection.Add(instance);
            }
            else
            {
               IDataObject instance = dataModel.CreateInstance(type);
               instance["Name"] = name;
               instance["Total"] = 0d;
               // NaN marks a group with no returned row, keeping it distinct from a real measured
               // value of zero.
               instance["Value"] = double.NaN;
               dataCollection.Add(instance);
            }
         }

         return dataCollection;
      }

      /// <summary>
      /// Produces &lt;Root&gt;&lt;Item Id="guid"/&gt;...&lt;/Root&gt; without whitespace; an empty
      /// id sequence gives an empty Root element.
      /// </summary>
      private string GetItemsXml(IEnumerable<Guid> entityIds)
      {
         XElement root = new XElement("Root");
         foreach (Guid entityId in entityIds)
         {
            root.Add(new XElement("Item",
               new XAttribute("Id", entityId.ToString())
            ));
         }
         return root.ToString(SaveOptions.DisableFormatting);
      }

      /// <summary>
      /// Produces &lt;Root&gt;&lt;Group name="g"&gt;&lt;Class
      /// name="classId"/&gt;...&lt;/Group&gt;...&lt;/Root&gt;; each entry must provide a string
      /// Name and a ClassList collection whose items have a string Id.
      /// </summary>
      private string GetHealthStatusXml(IEnumerable<IDataObject> objects)
      {
         XElement root = new XElement("Root");
         foreach (var obj in objects)
         {
            XElement group = new XElement("Group", new XAttribute("name", (string)obj["Name"]));
            foreach (var clazz in (IEnumerable<IDataObject>)obj["ClassList"])
            {
               XElement classElement = new XElement("Class", new XAttribute("name", (string)clazz["Id"]));
               group.Add(classElement);
            }
            root.Add(group);
         }
         return root.ToString(SaveOptions.DisableFormatting);
      }

      /// <summary>
      /// Same structure as the health-status XML, except that each Class element also holds a
      /// Datapair child naming the rule and the property to aggregate.
      /// </summary>
      private string GetResourceUsageXml(IEnumerable<IDataObject> objects)
      {
         XElement root = new XElement("Root");
         foreach (var obj in objects)
         {
            XElement group = new XElement("Group", new XAttribute("name", (string)obj["Name"]));
            foreach (var clazz in (IEnumerable<IDataObject>)obj["ClassList"])
            {
               XElement classElement = new XElement("Class", 
                  new XAttribute("name", (string)clazz["Id"]),
                  new XElement("Datapair", 
                     new XAttribute("rule", (string)clazz["Rule"]),
                     new XAttribute("property", (string)clazz["Property"])
                  )
               );
               group.Add(classElement);
            }
            root.Add(group);
         }
         return root.ToString(SaveOptions.DisableFormatting);
      }

      /// <summary>
      /// Asks the warehouse whether the service is available; an empty result means it is, while
      /// any row is turned into an exception carrying markup.
      /// </summary>
      private void CheckLicense()
      {
         DataWarehouse DW = this.ManagementGroupConnection.Reporting.GetDataWarehouse();

         StoredProcedureParameterCollection parameterCollection = new StoredProcedureParameterCollection{
            new StoredProcedureParameter("mg", ManagementGroupConnection.Id),
         };
         
         var resultSet = DW.GetDataWarehouseData("sdk.Cyleno_VE_CheckServiceAvailability", parameterCollection, 3000000);

         if (resultSet.Results.Count > 0)
         {
            Result result = resultSet.Results[0];

            string textBeforeLink = (string)result[0];
            string linkText = (string)result[1];
            string linkUrl = (string)result[2];

            // Builds the message from the first row's three string columns; for example ("T ",
            // "L", "U") gives T <a href="U">L</a>.
            throw new DataProviderException(textBeforeLink + "<a href=\"" + linkUrl + "\">" + linkText + "</a>");
         }
      }

      /// <summary>
      /// Returns every class in the management group, or only the non-abstract ones when
      /// excludeAbstractClasses is true, each converted to the base management-pack type.
      /// </summary>
      public IDataObjectCollection GetManagementPackClasses(bool excludeAbstractClasses)
      {
         ManagementGroup managementGroup = this.ManagementGroupConnection;
         IDataModel dataModel = this.DataContext.DataModel;

         IDataObjectCollection result = dataModel.CreateCollection(BaseManagementPackTypeXSD + "[]");

         IList<ManagementPackClass> classes = managementGroup.EntityTypes.GetClasses();
         for (int i = 0; i < classes.Count; i++)
         {
            if (!excludeAbstractClasses || !classes[i].Abstract)
               result.Add(classes[i].ToBaseManagementPackTypeXSD(dataModel));
         }
         return result;
      }

      /// <summary>
      /// Resolves the class from its fully qualified name and returns an object whose only property
      /// is the class's display name.
      /// </summary>
      public IDataObject GetManagementPackType(string mpClassFQN)
      {
         var mg = this.ManagementGroupConnection;
         var fullyQualifiedName = new ManagementPackClassFQN(mpClassFQN, mg);
         var mpClass = fullyQualifiedName.ManagementPackClass;
         return DataContext.DataModel.BuildDataObject("xsd://Microsoft.SystemCenter.Visualization.OperationalDataTypes/ManagementPackType",
            cctor => cctor
               .Prop("DisplayName", mpClass.DisplayName));
      }

      /// <summary>
      /// Looks for a hosting relationship, including relationship types derived from it, in which
      /// the entity is the target, and converts the first match's source; an entity with no host
      /// gives null.
      /// </summary>
      public IDataObject GetManagementEntityHostingObject(Guid entityId)
      {
         IDataObject hostingObject = null;
         ManagementGroup managementGroup = this.ManagementGroupConnection;
         ManagementPackRelationship managementPackRelationship = managementGroup.EntityTypes.GetRelationshipClass(SystemRelationship.Hosting);
         EnterpriseManagementRelationshipObject<MonitoringObject> relationshipObject =
            managementGroup.EntityObjects.GetRelationshipObjectsWhereTarget<
               MonitoringObject>(entityId, managementPackRelationship,
                  DerivedClassTraversalDepth.Recursive, TraversalDepth.OneLevel, ObjectQueryOptions.Default).FirstOrDefault();

         if (relationshipObject != null)
         {
            hostingObject = relationshipObject.SourceObject.ToMPInstance(this.DataContext.DataModel);
         }

         return hostingObject;
      }

      /// <summary>
      /// Finds the relationship class by exact name and returns the objects related to the entity
      /// one level deep through it; an unknown name gives an empty collection.
      /// </summary>
      public IDataObjectCollection GetManagementEntityRelationshipObjectsWhereSource(Guid entityId, string monitoringRelationshipClassId)
      {
         ManagementGroup managementGroup = this.ManagementGroupConnection;
         IDataObjectCollection relationshipObjects = this.DataContext.DataModel.CreateCollection();
         
         // Quotes are doubled before the name is placed inside the criteria's single quotes, so
         // a'b is sent as Name='a''b'.
         ManagementPackRelationshipCriteria mprCriteria = new ManagementPackRelationshipCriteria(string.Format("Name='{0}'", EscapeCriteriaValue(monitoringRelationshipClassId)));
         ManagementPackRelationship managementPackRelationship = managementGroup.EntityTypes.GetRelationshipClasses(mprCriteria).FirstOrDefault();

         if (managementPackRelationship != null)
         {
            IList<MonitoringObject> result = managementGroup.EntityObjects.GetRelatedObjects<
               MonitoringObject>(entityId, managementPackRelationship,
               TraversalDepth.OneLevel, ObjectQueryOptions.Default);

            if (result != null)
            {
               foreach (MonitoringObject relatedObject in result)
               {
                  relationshipObjects.Add(relatedObject.ToMPInstance(this.DataContext.DataModel));
               }
            }
         }

         return relationshipObjects;
      }

      /// <summary>
      /// Doubling single quotes keeps a value inside a quoted criteria literal; null stays null,
      /// which string.Format then renders as an empty name.
      /// </summary>
      private static string EscapeCriteriaValue(string value)
      {
         return value?.Replace("'", "''");
      }

      /// <summary>
      /// Loads the requested entities and emits one data object per entity, typed by its
      /// least-derived non-abstract class, holding the Id plus any requested projection properties
      /// and columns.
      /// </summary>
      public IDataObjectCollection GetMonitoringObjects(IEnumerable<Guid> targetEntitiesIds, IList<String> projectionColumns, IList<Guid> projectionProperties)
      {
         ManagementGroup managementGroup = this.ManagementGroupConnection;
         List<MonitoringObject> monitoringObjects = managementGroup.EntityObjects.GetObjectReader<MonitoringObject>(targetEntitiesIds.ToList(), ObjectQueryOptions.Default)
            .ToList();

         IDataModel dataModel = this.DataContext.DataModel;
         IDataObjectCollection monitoringObjectsDataCollection = dataModel.CreateCollection("mpinstance://System.Library!System.Entity[]");

         // The cache lives for this call only and saves repeated class lookups when many entities
         // share a class.
         MonitoringObjectClassCache cache = new MonitoringObjectClassCache();

         for (int i = 0; i < monitoringObjects.Count; i++)
         {
            var monitoringObject = monitoringObjects[i];
            var mpClass = cache.GetManagementPackClass(monitoringObject);
            // Although the collection is declared as a collection of the base entity type, each
            // element is built with its own class-specific type name.
            monitoringObjectsDataCollection.Add(dataModel.BuildDataObject(
               $"mpinstance://{mpClass.GetManagementPack().Name}!{mpClass.Name}",
               c =>
               {
                 c.Prop("Id", monitoringObject.Id.ToString());
                 // Properties are written before columns, and a projection value that could not be
                 // found is skipped, not written as null.
                 foreach (var prop in Enumerable.Concat(
                    EnumMonitoringObjectProjectionProperties(monitoringObject, projectionProperties),
                    EnumMonitoringObjectProjectionColumns(monitoringObject, projectionColumns)))
                 {
                    c.Prop(prop.Item1, prop.Item2, prop.Item3);
                 }
               }));
         }
         return monitoringObjectsDataCollection;
      }

      /// <summary>
      /// A small list-based map from class id to class, keyed by the least-derived non-abstract
      /// class id of each entity; lookups are linear scans, which suits a few distinct classes.
      /// </summary>
      class MonitoringObjectClassCache
      {
         public ManagementPackClass GetManagementPackClass(MonitoringObject monitoringObject)
         {
            if (!TryGetManagementPackClass(monitoringObject.LeastDerivedNonAbstractManagementPackClassId, out ManagementPackClass managementPackClass))
            {
               // On a miss the class is fetched from the entity, appended, and read back from the
               // last slot, so each distinct id is fetched once per cache.
               m_cashe.Add(new KeyValuePair<Guid, ManagementPackClass>(monitoringObject.LeastDerivedNonAbstractManagementPackClassId, monitoringObject.GetLeastDerivedNonAbstractClass()));
               managementPackClass = m_cashe[m_cashe.Count - 1].Value;
            }
            return managementPackClass;
         }

         private bool TryGetManagementPackClass(Guid id, out ManagementPackClass managementPackClass)
         {
            managementPackClass = null;
            for (int i = 0; i < m_cashe.Count; ++i)
            {
               if (m_cashe[i].Key == id)
               {
                  managementPackClass = m_cashe[i].Value;
                  return true;
               }
            }
            return false;
         }

         private List<KeyValuePair<Guid, ManagementPackClass>> m_cashe = new List<KeyValuePair<Guid, ManagementPackClass>>();
      }

      /// <summary>
      /// Yields name, runtime type and value for each property id the entity has, using the
      /// property id's GUID text as the name; a null list yields nothing.
      /// </summary>
      private static IEnumerable<Tuple<string, Type, object>> EnumMonitoringObjectProjectionProperties(MonitoringObject monitoringObject,
         IList<Guid> projectionProperties)
      {
         for (int i = 0; projectionProperties != null && i < projectionProperties.Count; ++i)
         {
            if (monitoringObject.TryGetProperty(projectionProperties[i], out EnterpriseManagementSimpleObject property))
            {
               yield return new Tuple<string, Type, object>(projectionProperties[i].ToString(), property.Type.SystemType, property.Value);
            }
         }
      }

      private static IEnumerable<Tuple<string, Type, object>> EnumMonitoringObjectProjectionColumns(MonitoringObject monitoringObject,
         IList<string> projectionColumns)
      {
         for (int i = 0; projectionColumns != null && i < projectionColumns.Count; ++i)
         {
            // Column names are resolved by the mapper; a null result is skipped.
            var prop = MonitoringEntityProjectionColumnMapper.GetPropertyValueByName(monitoringObject, projectionColumns[i]);
            if (prop != null)
            {
               yield return new Tuple<string, Type, object>(projectionColumns[i], prop.GetType(), prop);
            }
         }
      }

      /// <summary>
      /// Without projection properties the hierarchy is built from PartialMonitoringObject
      /// instances; with them it uses full MonitoringObject instances.
      /// </summary>
      public IDataObjectCollection GetMonitoringObjectsHierarchy(IEnumerable<Guid> targetEntitiesIds, IList<string> recursionManagementPackTypesFQN, IList<string> projectionColumns, IList<Guid> projectionProperties)
      {
         if (projectionProperties == null || projectionProperties.Count == 0)
         {
            return this.GetMonitoringObjectsHierarchy<PartialMonitoringObject>(targetEntitiesIds, recursionManagementPackTypesFQN, projectionColumns, projectionProperties);
         }
         else
         {
            return this.GetMonitoringObjectsHierarchy<MonitoringObject>(targetEntitiesIds, recursionManagementPackTypesFQN, projectionColumns, projectionProperties);
         }
      }

      /// <summary>
      /// Builds one hierarchy per target entity by recursing through the given classes, then turns
      /// each node's object into a data object typed by the first matching class from the tree's
      /// class list.
      /// </summary>
      private IDataObjectCollection GetMonitoringObjectsHierarchy<T>(IEnumerable<Guid> targetEntitiesIds, IList<string> recursionManagementPackTypesFQN, IList<string> projectionColumns, IList<Guid> projectionProperties)
         where T : PartialMonitoringObject
      {
         ManagementGroup managementGroup = this.ManagementGroupConnection;

         // Each fully qualified name must resolve to a class; the order of this list also affects
         // which class wins in the node conversion below.
         List<ManagementPackClass> recursionClasses = recursionManagementPackTypesFQN
            .Select(typeFQN => new ManagementPackClassFQN(typeFQN, managementGroup).ManagementPackClass)
            .ToList();

         List<T> targetEntities = managementGroup.EntityObjects.GetObjectReader<T>(targetEntitiesIds.ToList(), ObjectQueryOptions.Default)
            .ToList();

         IList<ManagementPackClass> allClassesInTree = null;
         if (targetEntities.Count > 0)
         {
            // Collects the least-derived non-abstract classes of the targets; skipped when no
            // target was found.
            allClassesInTree = managementGroup.EntityTypes.GetClasses(targetEntities.Select(entity => entity.LeastDerivedNonAbstractManagementPackClassId).ToList());
         }

         // Union removes duplicates and keeps the targets' classes ahead of the recursion classes,
         // so those are tried first when a node is typed.
         allClassesInTree = (allClassesInTree ?? new List<ManagementPackClass> { }).Union(recursionClasses).ToList();

         var hierarchies = new List<HierarchyNode<T>>(targetEntities.Count);
         for (int i = 0; i < targetEntities.Count; ++i)
         {
            // A fresh builder is created for each target; drilling through related classes is
            // always on.
            var hierarchyBuilder = new MonitoringObjectHierarchyBuilder<T>(recursionClasses.ToArray(), projectionProperties, drillDownThroughRealatedClasses: true);
            var hierarchy = hierarchyBuilder.GetHierarchy(targetEntities[i], TraversalDepth.Recursive);
            hierarchies.Add(hierarchy);
         }

         return hierarchies
            .Select(node => node.ToHierarchyNodeXSD(this.DataContext.DataModel, monObj =>
               {
                  ManagementPackClass monObjClass = null;
                  {
                     // Takes the first class in allClassesInTree that the object belongs to; for
                     // example, if the tree holds [Computer, Disk] and the object is a Disk, Disk
                     // is chosen.
                     for (int i = 0; i < allClassesInTree.Count; ++i)
                     {
                        if (monObj.ManagementPackClassIds.Any(c => c == allClassesInTree[i].Id))
                        {
                           monObjClass = allClassesInTree[i];
                           break;
                        }
                     }
                  }
                  // Falls back to the object's first class and then its least-derived non-abstract
                  // class when nothing in the tree matches.
                  monObjClass = monObjClass ?? monObj.GetClasses().FirstOrDefault() ?? monObj.GetLeastDerivedNonAbstractClass();
                  return DataContext.DataModel.BuildDataObject($"mpinstance://{monObjClass.GetManagementPack().Name}!{monObjClass.Name}", cctor =>
                  {
                     cctor.Prop("Id", monObj.Id.ToString());
                     for (int i = 0; projectionProperties != null && i < projectionProperties.Count; ++i)
                     {
                        if (monObj.TryGetProperty(projectionProperties[i], out var prop))
                        {
                           cctor.Prop(projectionProperties[i].ToString(), prop.Type.SystemType, prop.Value);
                        }
                     }
                     // Unlike GetMonitoringObjects, every requested column is written here, even
                     // when the mapper returns null for it.
                     if (projectionColumns != null)
                     {
                        for (int i = 0; i < projectionColumns.Count; ++i)
                        {
                           cctor.Prop(projectionColumns[i], MonitoringEntityProjectionColumnMapper.GetPropertyValueByName(monObj, projectionColumns[i]));
                        }
                     }
                  });
               }))
            .MakeCollection(DataContext.DataModel, atLeastOneRequired: false);
      }

      /// <summary>
      /// Returns the last sampled value per entity and rule within a recent window, with the window
      /// length given in minutes.
      /// </summary>
      public IDataObjectCollection GetMonitoringPerformanceData(ICollection<Guid> entityIds, IList<string> ruleIds,
         int lastSampledValueMinInterval)
      {
         // A zero or negative interval is replaced by 10, so a value of 0 queries the last ten
         // minutes.
         if (lastSampledValueMinInterval <= 0)
         {
            lastSampledValueMinInterval = 10;
         }

         return GetMonitoringPerformanceDataDW(entityIds, ruleIds, lastSampledValueMinInterval);
      }

      /// <summary>
      /// Sends entity and rule lists as XML, asks for one last point per series within [now -
      /// interval, now] in UTC, and wraps each returned row as a Perfdata object.
      /// </summary>
      private IDataObjectCollection GetMonitoringPerformanceDataDW(ICollection<Guid> entityIds, IList<string> ruleIds, int lastSampledValueMinInterval)
      {
         DataWarehouse dataWarehouse = this.ManagementGroupConnection.Reporting.GetDataWarehouse();

         DateTime current = DateTime.UtcNow;
         StoredProcedureParameterCollection parameterCollection = new StoredProcedureParameterCollection{
               new StoredProcedureParameter("ContainerManagedEntityXml", CreateCollectionXmlParameter(entityIds, "ManagedEntityIds", "ManagedEntityId").ToString(SaveOptions.DisableFormatting)),
               new StoredProcedureParameter("ContainerRuleXml", CreateCollectionXmlParameter(ruleIds, "RuleIds", "RuleId").ToString(SaveOptions.DisableFormatting)),
               new StoredProcedureParameter("StartTime", current.Subtract(TimeSpan.FromMinutes(lastSampledValueMinInterval))),
               new StoredProcedureParameter("EndTime", current),
               new StoredProcedureParameter("NumberOfLastPoints", 1)
         };

         // Called without an explicit timeout argument, unlike the other warehouse calls here.
         var resultSet = dataWarehouse.GetDataWarehouseData("sdk.Cyleno_SystemCenter_Visualization_Library_PerfGetByManagedEntityAndRule", parameterCollection);
         IDataObjectCollection results = this.DataContext.DataModel.CreateCollection();
         if (resultSet != null && resultSet.Results.Count > 0)
         {
            foreach (var result in resultSet.Results)
            {
               var rowWrapper = new PerfDataRowWrapper(result);
               results.Add(DataContext.DataModel.BuildDataObject("Perfdata", (cctor) =>
               {
                  cctor.Prop("CounterName", rowWrapper.CounterName);
                  cctor.Prop("InstanceName", rowWrapper.InstanceName);
                  cctor.Prop("SampledValue", rowWrapper.SampledValue);
                  cctor.Prop("RuleId", rowWrapper.RuleId);
                  cctor.Prop("MonitoringObjectId", rowWrapper.EntityId);
               }));
            }
         }
         return results;
      }

      /// <summary>
      /// Maps result columns by position: 0 entity, 1 rule, 2 object, 3 counter, 4 instance, 5
      /// sample time, 6 sampled value.
      /// </summary>
      private class PerfDataRowWrapper
      {
         public readonly Result DataRow;

         public PerfDataRowWrapper(Result dataRow)
         {
            DataRow = dataRow;
         }

         public string EntityId { get { return DataRow[0].ToString(); } }
         public string RuleId { get { return DataRow[1].ToString(); } }
         public string ObjectName { get { return DataRow[2].ToString(); } }
         public string CounterName { get { return DataRow[3].ToString(); } }
         public string InstanceName { get { return DataRow[4].ToString(); } }
         public DateTime TimeSampled { get { return (DateTime) DataRow[5]; } }
         /// <summary>
         /// Any cell that is not a boxed double, such as DBNull, yields null instead of throwing.
         /// </summary>
         public double? SampledValue { get { return (double?)(DataRow[6] as double?); } }
      }

      /// <summary>
      /// Wraps each item's ToString in its own element; for example ["a","b"] with RuleIds and
      /// RuleId gives
      /// &lt;RuleIds&gt;&lt;RuleId&gt;a&lt;/RuleId&gt;&lt;RuleId&gt;b&lt;/RuleId&gt;&lt;/RuleIds&gt;.
      /// </summary>
      private static XElement CreateCollectionXmlParameter<T>(IEnumerable<T> collection, string contailerXml, string elementXml)
      {
         XElement ret = new XElement(contailerXml);
         foreach (var item in collection)
         {
            ret.Add(new XElement(elementXml, item.ToString()));
         }
         return ret;
      }

      /// <summary>
      /// Returns the sources of all relationships of the named class, derived relationship types
      /// included, that end at the target, following the chain recursively, so indirect parents are
      /// included too.
      /// </summary>
      public IDataObjectCollection GetParentEntities(Guid targetEntityId, string monitoringRelationshipClassId)
      {
         IDataObjectCollection dataCollection = this.DataContext.DataModel.CreateCollection();
         ManagementGroup managementGroup = this.ManagementGroupConnection;

         ManagementPackRelationshipCriteria mprCriteria = new ManagementPackRelationshipCriteria(string.Format("Name='{0}'", EscapeCriteriaValue(monitoringRelationshipClassId)));
         ManagementPackRelationship managementPackRelationship = managementGroup.EntityTypes.GetRelationshipClasses(mprCriteria).FirstOrDefault();

         if (managementPackRelationship != null)
         {
            // TraversalDepth.Recursive here, unlike the one-level lookup in
            // GetManagementEntityHostingObject.
            IList<EnterpriseManagementRelationshipObject<MonitoringObject>> relationshipObjects =
               managementGroup.EntityObjects.GetRelationshipObjectsWhereTarget<
                  MonitoringObject>(targetEntityId, managementPackRelationship,
                  DerivedClassTraversalDepth.Recursive, TraversalDepth.Recursive,
                  ObjectQueryOptions.Default);

            for (int i = 0; i < relationshipObjects.Count; i++)
            {
               dataCollection.Add(relationshipObjects[i].SourceObject.ToMPInstance(this.DataContext.DataModel));
            }
         }

         return dataCollection;
      }

      /// <summary>
      /// Lists the performance counters collected by performance-collection rules for the class and
      /// its base classes, one description per rule that names an object, a counter and an
      /// instance.
      /// </summary>
      public IDataObjectCollection GetPerfCounterInfoForClass(string managmentPackName, string className)
      {
         ManagementGroup mg = this.ManagementGroupConnection;
         ManagementPackClass mpClass = null;
         // Pack or class lookup failures are rethrown as ObjectNotFoundException naming the class.
         try
         {
            ManagementPack mp = mg.GetManagementPackByName(managmentPackName);
            mpClass = mp.GetClass(className);
         }
         catch (Microsoft.EnterpriseManagement.Common.ObjectNotFoundException ex)
         {
            throw new ObjectNotFoundException(typeof(ManagementPackClass), className, ex);
         }

         // Rules are matched by their category criteria and include those targeting base classes.
         var rules = mg.Monitoring.GetRules(
            mpClass,
            "CategoryOld='PerformanceCollection'".ToCriteria<ManagementPackRuleCriteria>(),
            BaseClassTraversalDepth.Recursive
         );

         IDataModel dataModel = this.DataContext.DataModel;
         IDataObjectCollection perfInfos = dataModel.CreateCollection(PerfCounterDescriptionType + "[]");

         for (int i = 0; i < rules.Count; i++)
         {
            var rule = rules[i];              
            PerfCounterInfo pci = rule.GetPerfCounterInfo();
            if (pci != null)
            {
               string counterName;
               string instanceName;
               string objectName;

               // All three elements must be present; the && order means that a rule lacking any
               // one of them is skipped without adding a partial entry.
               if (pci.TryGetElement(PerfCounterConfigKnownElements.CounterName, out counterName)
                  && pci.TryGetElement(PerfCounterConfigKnownElements.InstanceName, out instanceName)
                  && pci.TryGetElement(PerfCounterConfigKnownElements.ObjectName, out objectName))
               {
                  perfInfos.Add(dataModel.BuildDataObject(PerfCounterDescriptionType,
                     c => c.Prop("CounterName", counterName)
                     .Prop("InstanceName", instanceName)
                     .Prop("RuleName", rule.Name)
                     .Prop("RuleId", rule.Id.ToString())
                     .Prop("ObjectName", objectName)
                  ));
               }
            }            
         }

         return perfInfos;
      }

      /// <summary>
      /// Produces, for each class name, one object pairing the source type with its relationship
      /// classes, optionally including derived relationship types and optionally limited to the
      /// source's own management pack.
      /// </summary>
      public IDataObjectCollection GetRelationshipsClassesForType(IList<string> managementPackClassFQN, bool recursive, bool includeClassesOnlyFromTheSameManagementPackAsSource)
      {
         ManagementGroup managementGroup = this.ManagementGroupConnection;
         IDataModel dataModel = this.DataContext.DataModel;
         IDataObjectCollection result = dataModel.CreateCollection(ManagementPackTypeRelationshipsClassesType + "[]");

         for (int i = 0; i < managementPackClassFQN.Count; i++)
         {
            var fullyQualifiedName = new ManagementPackClassFQN(managementPackClassFQN[i], managementGroup);
            var relationshipClasses = RelationshipClassSearcher.GetRelationshipClasses(fullyQualifiedName.ManagementPackClass,
               (recursive) ? DerivedClassTraversalDepth.Recursive : DerivedClassTraversalDepth.None);
            // Keeps only relationship classes defined in the same management pack as the source
            // class.
            if (includeClassesOnlyFromTheSameManagementPackAsSource)
            {
               relationshipClasses = relationshipClasses.Where(c => fullyQualifiedName.ManagementPack == c.GetManagementPack()).ToList();
            }
            result.Add(dataModel.BuildDataObject(ManagementPackTypeRelationshipsClassesType,
               cctor => cctor
                  .Prop("SourceType", dataModel.BuildDataObject(BaseManagementPackTypeXSD,
                     c => c.Prop("FullyQualifiedName", managementPackClassFQN[i])
                  ))
                  .Prop("RelationshipsClasses", relationshipClasses.Select(mpClass => mpClass.ToBaseManagementPackTypeXSD(dataModel))
                  .MakeCollection(dataModel, atLeastOneRequired: false))
                  .Prop("DerivedClassTraversalDepthRecursive", recursive)));
         }
         return result;  
      }

      /// <summary>
      /// Ranks entities under the scoping entity by aggregated performance through a warehouse
      /// procedure, then loads each ranked entity and returns it with its value, counter names and
      /// optional projection properties.
      /// </summary>
      public IDataObjectCollection GetTopNEntitiesByPerf(Guid scopingEntityId, DateTime startDateTime, DateTime endDateTime, int numberOfEntities, 
         String objectNamePattern, String counterNamePattern, String instanceNamePattern, int aggregationType, 
         bool orderByParamValue, int returnBottomN, string projectionPropertiesList)
      {
         ManagementGroup managementGroup = this.ManagementGroupConnection;
         DataWarehouse dataWarehouse = managementGroup.Reporting.GetDataWarehouse();
         // The single scoping entity is wrapped in the managed-entity list XML that the procedure
         // expects.
         string container = PrepareMEListXml(scopingEntityId.ToString());

         StoredProcedureParameterCollection parameterCollection = new StoredProcedureParameterCollection
         {
            new StoredProcedureParameter("ManagementGroup", managementGroup.Id),
            new StoredProcedureParameter("ScopedContainerEntityListXml", container),
            new StoredProcedureParameter("StartTime", startDateTime),
            new StoredProcedureParameter("EndTime", endDateTime),
            new StoredProcedureParameter("NumEntities", numberOfEntities),
            new StoredProcedureParameter("ObjectNamePattern", objectNamePattern),
            new StoredProcedureParameter("CounterNamePattern", counterNamePattern),
            new StoredProcedureParameter("InstanceNamePattern", instanceNamePattern),
            new StoredProcedureParameter("AggregationType", aggregationType),
            new StoredProcedureParameter("OrderBy", orderByParamValue ? 1 : 0),
            new StoredProcedureParameter("ReturnBottomEntities", returnBottomN),
            new StoredProcedureParameter("TypeofReturnValues", 1) // Always return Entity Ids
         };

         var topNEntitiesByPerfRStset = dataWarehouse.GetDataWarehouseData(
            "SDK.Microsoft_SystemCenter_Visualization_Library_TopNEntitiesByPerfGet",
            parameterCollection);

         var projectionProperties = ParseProjectionProperties(projectionPropertiesList);

         IDataObjectCollection results = DataContext.DataModel.CreateCollection(Cyleno.Visualization.Library.Common.SCOM.SCOMMPConstants.SystemEntity + "[]");

         foreach (var result in topNEntitiesByPerfRStset.Results)
         {
            // Column 0 must be a boxed Guid; each returned row causes one separate entity lookup.
            var entity = managementGroup.EntityObjects.GetObject<MonitoringObject>((Guid)result.Values[0], ObjectQueryOptions.Default);

            var mpClass = entity.GetLeastDerivedNonAbstractClass();

            var selectedEntity = DataContext.DataModel.BuildDataObject(
               $"mpinstance://{mpClass.GetManagementPack().Name}!{mpClass.Name}",
               c => 
               {
                  c.Prop("Id", entity.Id.ToString());
                  c.Prop("DisplayName", entity.DisplayName);
                  // Columns [2] to [5] hold value, object, counter and instance names, so these
                  // casts expect a double followed by three strings.
                  c.Prop("Value", (double)result.Values[2]);
                  c.Prop("ObjectName", (string)result.Values[3]);
                  c.Prop("CounterName", (string)result.Values[4]);
                  c.Prop("InstanceName", (string)result.Values[5]);
                  
                  if (projectionProperties != null)
                  {
                     FillProjectionProperties(projectionProperties, entity, c);
                  }
               });

            results.Add(selectedEntity);
         }

         return results;
      }

      /// <summary>
      /// Parses entries such as "Alias=[MyClass].MyProp;Other=DisplayName" into projection
      /// definitions; a null or blank list gives null, and entries without exactly one '=' are
      /// dropped.
      /// </summary>
      private static List<ProjectionProperty> ParseProjectionProperties(string projectionPropertiesList)
      {
         List<ProjectionProperty> projectionProperties = null;
         if (!string.IsNullOrWhiteSpace(projectionPropertiesList))
         {
            string[] pprops = projectionPropertiesList.Split(';');
            projectionProperties = new List<ProjectionProperty>(pprops.Length * 2);
            for (int i = 0; i< pprops.Length; ++i)
            {
               // Only the whole entry is trimmed, so "A = B" yields the name "A " and the property
               // " B".
               string[] pp = pprops[i].Trim().Split('=');
               if (pp != null && pp.Length == 2)
               {
                  projectionProperties.Add(new ProjectionProperty(pp[0], pp[1]));
               }
            }
         }
         return projectionProperties;
      }

      /// <summary>
      /// One requested projection: the output name and a property reference, optionally scoped to a
      /// class by name.
      /// </summary>
      private class ProjectionProperty
      {
         public string ProjectionName { get; private set; }
         public string TypeName { get; private set; }
         public string PropName { get; private set; }

         public ProjectionProperty(string propProjectionName, string propName)
         {
            ProjectionName = propProjectionName;
            ParsePropertyType(propName);
         }

         /// <summary>
         /// Looks for the property on the class whose Name equals TypeName among the entity's
         /// classes; if there is no such class or property, it falls back to an unscoped lookup by
         /// property name.
         /// </summary>
         public EnterpriseManagementSimpleObject Get(MonitoringObject entity)
         {
            EnterpriseManagementSimpleObject property = null;

            // Find specified class property
            if (!string.IsNullOrEmpty(TypeName))
            {
               IList<ManagementPackClass> classes = entity.GetClasses();

               for (int i = 0; i < classes.Count; i++)
               {
                  if (classes[i].Name == TypeName)
                  {
                     entity.TryGetProperty(classes[i], PropName, out property);
                     break;
                  }
               }
            }

            // Also reached when TypeName is empty, so plain entries go straight to the unscoped
            // lookup.
            if (property == null)
            {
               property = entity[null, PropName];
            }
            return property;
         }

         /// <summary>
         /// Splits "[Class].Prop" into TypeName Class and PropName Prop. "[Class]Prop" (no dot) or
         /// "[Class]." (nothing after the dot) is kept whole as PropName.
         /// </summary>
         private void ParsePropertyType(string propName)
         {
            int closingBracketIndex = 0;
            // Requires '[' at index 0, a later ']', a dot right after it and at least one
            // character after the dot.
            if (propName.IndexOf('[') == 0 && (closingBracketIndex = propName.IndexOf(']')) > 0
               && At(propName, closingBracketIndex + 1) == '.' && propName.Length > closingBracketIndex + 2)
            {
               TypeName = propName.Substring(1, closingBracketIndex - 1);
               PropName = propName.Substring(closingBracketIndex + 2);
            }
            else
            {
               PropName = propName;
            }
         }

         public override string ToString()
         {
            return string.Join(";", new string[] { ProjectionName, TypeName, PropName });
         }

         /// <summary>
         /// Returns '\0' beyond the end, so the dot check cannot go out of range when ']' is the
         /// last character.
         /// </summary>
         private static char At(string array, int index)
         {
            if (array.Length > index)
               return array[index];
            return '\0';
         }
      }

      /// <summary>
      /// Writes each projection under its alias; a property that is not found is written as the
      /// string "n/a".
      /// </summary>
      private static void FillProjectionProperties(List<ProjectionProperty> projectionProperties, MonitoringObject entity, DataObjectConstructor dataObjectCctor)
      {
         for (int i = 0; i < projectionProperties.Count; i++)
         {
            var property = projectionProperties[i].Get(entity);

            if (property != null)
            {
               // The runtime type of a non-null value is preferred; for a null value the
               // property's declared type is used.
               object val = property.Value;
               dataObjectCctor.Prop(projectionProperties[i].ProjectionName,
                  val != null ? val.GetType() : property.Type.SystemType, val);
            }
            else
            {
               dataObjectCctor.Prop(projectionProperties[i].ProjectionName, typeof(string), "n/a");
            }
         }
      }

      /// <summary>
      /// Produces &lt;ManagedEntityIds&gt;&lt;Id&gt;guid&lt;/Id&gt;&lt;/ManagedEntityIds&gt; with
      /// no XML declaration.
      /// </summary>
      private static string PrepareMEListXml(string scopingEntityId)
      {
         var sw = new System.Text.StringBuilder();
         var xw = System.Xml.XmlWriter.Create(sw,
             new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true });

         xw.WriteStartElement("ManagedEntityIds");
         xw.WriteStartElement("Id");
         xw.WriteString(scopingEntityId);
         xw.WriteEndElement();
         xw.WriteEndElement();
         xw.Close();

         return sw.ToString();
      }

      /// <summary>
      /// Returns every property of the class, inherited ones included, as
      /// ManagementPackClassProperty objects.
      /// </summary>
      public IDataObjectCollection GetManagementPackClassProperties(string managmentPackClassFQN)
      {
         ManagementGroup managementGroup = this.ManagementGroupConnection;
         var mpClassFQN = new ManagementPackClassFQN(managmentPackClassFQN, managementGroup);
         IList<ManagementPackProperty> properties = mpClassFQN.ManagementPackClass.GetProperties(BaseClassTraversalDepth.Recursive);
         IDataObjectCollection result = this.DataContext.DataModel.CreateCollection();

         for (int i = 0; i < properties.Count; i++)
         {
            var property = properties[i];              
            result.Add(DataContext.DataModel.BuildDataObject("ManagementPackClassProperty",
               cctor => cctor
                  .Prop("Id", property.Id.ToString())
                  .Prop("Key", property.Key)
                  .Prop("DisplayName", property.DisplayName)
                  .Prop("Description", property.Description)
                  .Prop("Name", property.Name)
                  .Prop("InstanceName", property.InstanceName)
                  .Prop("Scale", property.Scale)
                  .Prop("Type", property.Type.ToString())
            ));
         }
         return result;
      }

      /// <summary>
      /// Reads all performance data for the given rules from operational data, keeps the requested
      /// entities, and for each series returns statistics and its values over [now - offset, now].
      /// </summary>
      public IDataObjectCollection GetMonitoringPerformanceDataSeries(IList<Guid> entityIds, IList<string> ruleIds, TimeSpan offset)
      {
         // A set keeps the membership test per series constant-time while the reader is scanned.
         var allPerValuesLimit = new HashSet<Guid>(entityIds);
         var list = (IList<MonitoringPerformanceData>)new List<MonitoringPerformanceData>();
         // The criteria filters by rule only; the entity filter is applied client-side on each
         // series read.
         using (MonitoringPerformanceDataReader perfDataReader = this.ManagementGroupConnection.OperationalData
            .GetMonitoringPerformanceDataReader(RuleIdInCriteriaString(ruleIds).ToCriteria<MonitoringPerformanceDataCriteria>()))
         {
            while (perfDataReader.Read())
            {
               MonitoringPerformanceData perfData = perfDataReader.GetMonitoringPerformanceData();
               if (allPerValuesLimit.Contains(perfData.MonitoringObjectId))
               {
                  list.Add(perfData);
               }
            }
         }

         // The window ends at the current UTC time; an offset of one hour gives values from the
         // last hour.
         DateTime current = DateTime.UtcNow;
         var startRange = current - offset;
         var endRange = current;

         // Converting ByteArray to GUID.
         var byteArray = new byte[16];
         Array.Copy(BitConverter.GetBytes(startRange.Ticks), 0, byteArray, 0, 8);
         Array.Copy(BitConverter.GetBytes(endRange.Ticks), 0, byteArray, 7, 8);

         return list.Select(perfData =>
         {
            var perfVals = perfData.EnumerateValues(startRange, endRange).ToList();
            // Values are reversed when the first two are in ascending time, so DataSet lists the
            // newest first; for example 10:00, 10:05 becomes 10:05, 10:00.
            IEnumerable<MonitoringPerformanceDataValue> orderedPerfVals = perfVals.Count >= 2 && perfVals[0].TimeSampled < perfVals[1].TimeSampled
               ? Enumerable.Reverse(perfVals)
               : perfVals;
            return DataContext.DataModel.BuildDataObject("PerformanceDataSeries",
            cctor => cctor
               .Prop("SeriesId", new Guid(byteArray).ToString())
               .Prop("CounterName", perfData.CounterName)
               .Prop("InstanceName", perfData.InstanceName)
               .Prop("ObjectName", perfData.ObjectName)
               .Prop("Path", perfData.MonitoringObjectPath)
               .Prop("RuleDisplayName", perfData.RuleDisplayName)
               .Prop("ManagedEntityId", perfData.MonitoringObjectId.ToString())
               .Prop("RuleId", perfData.RuleId.ToString())
               .Prop("SeriesStartRage", startRange)
               .Prop("SeriesEndRange", endRange)
               .Prop("AverageValue", perfVals.Average(perfVal => perfVal.SampleValue))
               .Prop("MinimumValue", perfVals.Min(perfVal => perfVal.SampleValue))
               .Prop("MaximumValue", perfVals.Max(perfVal => perfVal.SampleValue))
               .Prop("LastValue", perfData.LastSampledValue)
               .Prop("DataSet", orderedPerfVals
               .Select(perfValue => perfValue.ToPerformanceData(this.DataContext.DataModel)).MakeCollection(this.DataContext.DataModel, atLeastOneRequired: false)));
         }).MakeCollection(DataContext.DataModel, atLeastOneRequired: false);
      }
      /// <summary>
      /// Builds an IN criteria of lowercased, quote-escaped ids; for example ["A","b'c"] gives
      /// RuleId IN ('a','b''c'), and an empty list gives RuleId IN ().
      /// </summary>
      private static string RuleIdInCriteriaString(IList<string> ruleIds)
      {
         if (ruleIds.Count > 0)
         {
            // The capacity is the 12 fixed characters of "RuleId IN (" and ")", plus two quotes
            // per id, plus count - 1 commas; ["A","B"] gives 12 + 6 + 1 = 19, the exact length.
            int ruleIdsTotalLength = ruleIds.Sum(ruleId => ruleId.Length + 2);
            StringBuilder ruleIdsSb = new StringBuilder(12 + ruleIdsTotalLength + ruleIds.Count - 1);
            ruleIdsSb.Append("RuleId IN (");
            for (int i = 0; i < ruleIds.Count; ++i)
            {
               ruleIdsSb.Append('\'').Append(ruleIds[i].ToLowerInvariant().Replace("'", "''")).Append('\'').Append(i == ruleIds.Count - 1 ? String.Empty : ",");
            }
            ruleIdsSb.Append(')');
            return ruleIdsSb.ToString();
         }
         else
         {
            return "RuleId IN ()";
         }
      }

      /// <summary>
      /// Returns the least-derived non-abstract class of each requested entity as a base
      /// management-pack type.
      /// </summary>
      public IDataObjectCollection GetManagementPackTypeForEntity(IList<Guid> entityIds)
      {
         ManagementGroup mg = this.ManagementGroupConnection;

         List<Guid> classIds = GetObjectReader<PartialMonitoringObject>(mg, entityIds)
            .Select(entity => entity.LeastDerivedNonAbstractManagementPackClassId)
            .ToList();

         return mg.EntityTypes.GetClasses(classIds)
            .Select((managementPackClass) => managementPackClass.ToBaseManagementPackTypeXSD(DataContext.DataModel))
            .MakeCollection(DataContext.DataModel, atLeastOneRequired: false);
      }

      /// <summary>
      /// Gathers all objects of the given class under the targets, reads their current state and
      /// state history for the named monitors, and returns per-object data with the object ids, the
      /// class id and the id of a management pack looked up by a fixed name.
      /// </summary>
      public IDataObject GetStateHistory(IEnumerable<Guid> targetEntitiesIds, string mpClassFQN, string mpMonitorName, DateTime startTime)
      {
         ManagementGroup mg = this.ManagementGroupConnection;
         ManagementPackClass mpClass = new ManagementPackClassFQN(mpClassFQN, mg).ManagementPackClass;
         // Every monitor with that name is used, whichever class it targets.
         IEnumerable<ManagementPackMonitor> monitors = mg.Monitoring.GetMonitors("Name='{0}'".ToCriteria<ManagementPackMonitorCriteria>(mpMonitorName));

         var targetEntities = mg.EntityObjects
            .GetObjectReader<PartialMonitoringObject>(targetEntitiesIds.ToList(), ObjectQueryOptions.Default).ToList();

         // Get subcomponents state
         List<PartialMonitoringObject> allEntities = new List<PartialMonitoringObject>();
         // The targets themselves are not added; only their related objects of the requested class
         // are collected, found recursively.
         if (targetEntities != null && targetEntities.Count > 0)
         {
            Dictionary<Guid, IList<MonitoringObject>> relatedObjectsDict = mg.EntityObjects.GetRelatedObjects(targetEntities.Select(e => e.Id).ToList(),
               new MonitoringObjectCriteria(string.Empty, mpClass), TraversalDepth.Recursive, ObjectQueryOptions.Default);
            foreach (var item in relatedObjectsDict)
            {
               foreach (var entity in item.Value)
               {
                  // List.Contains deduplicates objects reached from more than one target; the scan
                  // is linear, so the cost grows with the square of the object count.
                  if (!allEntities.Contains(entity))
                  {
                     allEntities.Add(entity);
                  }
               }
            }
         }

         // Get state only for sub-components.
         Dictionary<PartialMonitoringObject, IList<MonitoringState>> states = allEntities.Count > 0 ? 
            mg.EntityObjects.GetStateForObjects(allEntities, monitors) : new Dictionary<PartialMonitoringObject, IList<MonitoringState>>();

         // Returns an entry per object, possibly null, when at least one object and one monitor
         // exist; otherwise it is empty.
         var history = GetStateHistoryForObjects(allEntities, monitors, startTime);

         // Initialize
         var objectsData = new List<IDataObject>();
         foreach (var entity in allEntities)
         {
            IDataObject StateHistory = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(CommonDataProviderMPReferenceConstants.ObjectStateData));
            // Uses the first monitor state returned for the object and stores its health state as
            // a byte.
            StateHistory["CurrentState"] = (byte)(int)states[entity][0].HealthState;
            StateHistory["InMaintenanceMode"] = entity.InMaintenanceMode;
            IDataObject historyItem = history[entity];
            // A null entry means the history call returned nothing for this object, which leaves
            // the history properties unset.
            if (historyItem != null)
            {
               StateHistory["MaintenanceModeHistory"] = historyItem["MaintenanceModeHistory"];
               object historyItemMonitors = historyItem["Monitors"];
               if (historyItemMonitors != null)
               {
                  // Takes only the first monitor's StateHistory, even when several monitors share
                  // the name.
                  StateHistory["StateHistory"] = ((IDataObjectCollection)historyItemMonitors).First()["StateHistory"];
               }
            }
            objectsData.Add(StateHistory);
         }

         // Find this MP
         var thisMp = mg.ManagementPacks.GetManagementPacks("Name='{0}'".ToCriteria<ManagementPackCriteria>("Cyleno.Visualization.Library")).FirstOrDefault();

         // The result's MpGuid comes from the management pack looked up just above, so that pack
         // must be installed.
         return DataContext.DataModel.BuildDataObject(CommonDataProviderMPReferenceConstants.GetStateHistoryResult,
            cctor => cctor
               .Prop("History", objectsData.MakeCollection(DataContext.DataModel, atLeastOneRequired: false))
               .Prop("TargetGuids", allEntities.Select(e => DataContext.DataModel.BuildDataObject("MonitoringObject", c => c.Prop("Id", e.Id))).MakeCollection(DataContext.DataModel, atLeastOneRequired: false))
               .Prop("ClassGuid", DataContext.DataModel.BuildDataObject("ManagementPackClass", c => c.Prop("Id", mpClass.Id)))
               .Prop("MpGuid", DataContext.DataModel.BuildDataObject("ManagementPack", c => c.Prop("Id", thisMp.Id))));
      }

      /// <summary>
      /// Maps each object to its history item from the state data provider, with null for objects
      /// that have no history; empty inputs give an empty map.
      /// </summary>
      private Dictionary<PartialMonitoringObject, IDataObject> GetStateHistoryForObjects(IEnumerable<PartialMonitoringObject> entities,
         IEnumerable<ManagementPackMonitor> monitors, DateTime startTime)
      {
         Dictionary<PartialMonitoringObject, IDataObject> objects = new Dictionary<PartialMonitoringObject, IDataObject>();

         // Count() enumerates both sequences; the provider is skipped when either is empty.
         if (entities.Count() > 0 && monitors.Count() > 0)
         {
            var entitiesDict = entities.ToDictionary(e => e.Id);
            var dataProvider = new DataProviders.StateDataProvider() { DataContext = DataContext, ConnectionManager = ConnectionManager };
            var history = dataProvider.GetStateHistory(entities.Select(e => e.Id).ToArray(), monitors.Select(m => m.Id).ToArray(), startTime, null, true);

            foreach (var entity in entities)
            {
               // Pre-seeding with null ensures every object has a key, even if the provider
               // returns no item for it.
               objects.Add(entity, null);
            }

            foreach (var item in history)
            {
               Guid id = (Guid)item["Id"];
               // Each history item's Id must be one of the requested object ids, since it indexes
               // entitiesDict.
               objects[entitiesDict[id]] = item;
            }
         }
      
         return objects;
      }

      /// <summary>
      /// Names of the data types that GetOrCreateDataTypeByName can register in the data model.
      /// </summary>
      private static class CommonDataProviderMPReferenceConstants
      {
         public const string ObjectStateData = "ObjectStateData";
         public const string GetStateHistoryResult = "GetStateHistoryResult";
      }

      /// <summary>
      /// Returns the named type, creating it with its fixed properties on first use; any other name
      /// gives null.
      /// </summary>
      private IDataType GetOrCreateDataTypeByName(string dataTypeName)
      {
         IDataType iDataType;
         switch (dataTypeName)
         {
            case CommonDataProviderMPReferenceConstants.ObjectStateData:
            {
               IDataType type;
               if ((type = DataContext.DataModel.Types[CommonDataProviderMPReferenceConstants.ObjectStateData]) == null)
               {
                  type = DataContext.DataModel.Types.Create(CommonDataProviderMPReferenceConstants.ObjectStateData);
                  type.Properties.Create("CurrentState", typeof(byte));
                  type.Properties.Create("InMaintenanceMode", typeof(bool));
                  type.Properties.Create("StateHistory", typeof(IDataObjectCollection));
                  type.Properties.Create("MaintenanceModeHistory", typeof(IDataObjectCollection));
               }
               iDataType = type;
               break;
            }
            case CommonDataProviderMPReferenceConstants.GetStateHistoryResult:
            {
               IDataType type;
               if ((type = DataContext.DataModel.Types["GetStateHistoryResult"]) == null)
               {
                  type = DataContext.DataModel.Types.Create("GetStateHistoryResult");
                  type.Properties.Create("History", typeof(IDataObjectCollection));
                  type.Properties.Create("TargetGuids", typeof(IDataObjectCollection));
                  type.Properties.Create("ClassGuid", typeof(IDataObjectCollection));
                  type.Properties.Create("MpGuid", typeof(IDataObjectCollection));
               }
               iDataType = type;
               break;
            }
            default:
            {
               iDataType = null;
               break;
            }
         }
         return iDataType;
      }

      /// <summary>
      /// Returns the monitor hierarchy of the class as nested hierarchy-node objects, each holding
      /// the monitor's name and display name.
      /// </summary>
      public IDataObject GetMonitorHierarchy(string mpClassFQN)
      {
         ManagementGroup mg = ManagementGroupConnection;
         ManagementPackClass mpClass = new ManagementPackClassFQN(mpClassFQN, mg).ManagementPackClass;

         Microsoft.EnterpriseManagement.Common.HierarchyNode<ManagementPackMonitor> ret = mg.Monitoring.GetMonitorHierarchy(mpClass);

         return SerializeToHierarchyNode(ret, DataContext.DataModel, monitor => DataContext.DataModel.BuildDataObject("xsd://Cyleno.Visualization.Library!SummaryWidgetType/Monitor",
              cctor => cctor
                 .Prop("Name", monitor.Name)
                 .Prop("DisplayName", monitor.DisplayName)));
      }

      /// <summary>
      /// Converts a node and all its descendants depth-first, registering the hierarchy-node type
      /// on first use; leaves get Children set to null rather than to an empty collection.
      /// </summary>
      private IDataObject SerializeToHierarchyNode<T>(Microsoft.EnterpriseManagement.Common.HierarchyNode<T> node, IDataModel dataModel, Func<T, IDataObject> NodeDataConverter)
      {
         IDataType type = dataModel.Types[HierarchyNodeXSD];
         if (type == null)
         {
            type = dataModel.Types.Create(HierarchyNodeXSD);
            type.Properties.Create("Data", typeof(IDataObject));
            type.Properties.Create("Children", typeof(IDataObjectCollection));
         }

         IDataObject obj = dataModel.CreateInstance(type);
         obj["Data"] = NodeDataConverter(node.Item);

         if (node.ChildNodes.Count > 0)
         {
            IDataObjectCollection children = dataModel.CreateCollection(HierarchyNodeXSD + "[]");
            foreach (var child in node.ChildNodes)
            {
               children.Add(SerializeToHierarchyNode(child, dataModel, NodeDataConverter));
            }
            obj["Children"] = children;
         }
         else
         {
            // Null, not an empty collection, marks a leaf for consumers.
            obj["Children"] = null;
         }
         
         return obj;
      }

      /// <summary>
      /// Only "DisplayName" is handled; any other name throws, and an id that finds no object
      /// returns null.
      /// </summary>
      public IDataObject GetObjectPropertyValue(Guid id, string propertyName)
      {
         IDataObject propertyValue;

         ManagementGroup mg = ManagementGroupConnection;
         if (propertyName == "DisplayName")
         {
            var entity = mg.EntityObjects.GetObject<MonitoringObject>(id, new ObjectQueryOptions());            
            if (entity != null)
            {
               propertyValue = DataContext.DataModel.BuildDataObject("GetObjectPropertyValue_Result",
                  cctor => cctor.Prop("Value", entity.DisplayName)
               );
               return propertyValue;
            }
         }
         else
         {
            throw new Exception("Not implemented.");
         }

         return null;
      }

      /// <summary>
      /// Opens the connection on first use with the default session ticket and then reuses it; the
      /// dependencies must already be set, since ConnectionManager and DataContext read them.
      /// </summary>
      private Microsoft.EnterpriseManagement.ManagementGroup ManagementGroupConnection
      {
         get
         {
            if (_managementGroup == null)
            {
               _managementGroup = this.ConnectionManager.GetConnection(this.DataContext.ConnectionSessionTickets.Default);
            }
            return _managementGroup;
         }
      }

      /// <summary>
      /// Returns the SDK object reader as a plain sequence, so entities are fetched when the caller
      /// enumerates it.
      /// </summary>
      private static IEnumerable<T> GetObjectReader<T>(ManagementGroup managementGroup, IList<Guid> entityIds)
         where T : EnterpriseManagementObject
      {
         var objectReader = managementGroup.EntityObjects.GetObjectReader<T>(entityIds, ObjectQueryOptions.Default);
         return objectReader;
      }
   }
}
