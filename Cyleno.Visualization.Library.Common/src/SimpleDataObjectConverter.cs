/*
 * Converts a data object into a new object of a named output type whose properties are copied from
 * the source under new names. It serves IDataObjectConverter.Convert for components such as
 * GetFirstElementOrDefault. Configuration comes from OutputEntityTypeName and ValueDefinitions,
 * and Notify must have run before any conversion happens. The output type lives in the shared
 * DataModelProvider model, so it is built once per type name and reused by later conversions.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.ComponentModel.Composition;
using Microsoft.EnterpriseManagement.Monitoring.DataProviders;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Common
{
    [Export()]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SimpleDataObjectConverter : INotifyPropertyChanged, INotifyInitialized, IDataObjectConverter
    {
        bool _isInitialized;

        IDataObject _targetEntity;
        IDataObject _outputEntity;
        List<ValueDefinition> _valueDefinitions;
        string _outputEntityTypeName;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns null when ConvertEntity could not run, or when the result's FullyQualifiedName
        /// is System.Library!System.Entity. The input is kept as TargetEntity either way.
        /// </summary>
        public IDataObject Convert(IDataObject targetEntity)
        {
            _targetEntity = targetEntity; 

            var ent = ConvertEntity();

            if (ent != null && ent.Type.Properties.FindProperty("FullyQualifiedName") != null && ent["FullyQualifiedName"] != null && ent["FullyQualifiedName"].ToString() == "System.Library!System.Entity")
            {
                return null;
            }
            else
            {
                return ent;
                
            }
        }

        public IDataObject TargetEntity
        {
            get
            {
                return _targetEntity;
            }
            set
            {
                _targetEntity = value;
                ConvertEntity();
            }
        }

        public string OutputEntityTypeName
        {
            get
            {
                return _outputEntityTypeName;
            }
            set
            {
                // Null and whitespace names are ignored, so the last valid name stays in effect
                // and can't be cleared.
                if (string.IsNullOrWhiteSpace(value) == false)
                {
                    _outputEntityTypeName = value;
                }
            }
        }

        public IEnumerable<IDataObject> ValueDefinitions
        {
            set
            {
                if (value != null)
                {
                    // Accepted only when every item's type name is the ValueDefinitionXSD
                    // constant; otherwise the old list remains. An empty sequence is accepted and
                    // yields an empty list.
                    if (value.All(e => Cyleno.Visualization.Library.Common.SCOM.SCOMMPConstants.ValueDefinitionXSD == e.Type.Name))
                    {
                        _valueDefinitions = ValueDefinition.ConvertIEnumerableIDataObjectToValueDefinitionList(value, false, false);
                    }
                }
            }
        }

        public IDataObject OutputEntity
        {
            get { return _outputEntity; }
            private set 
            {
                _outputEntity = value;

                PropertyChanged.Notify(this, "OutputEntity");
            }
        }


        public void Notify()
        {
            _isInitialized = true;
        }


        IDataObject ConvertEntity()
        {
            IDataObject outputE = null;

            // Requires Notify, a target, definitions and a type name; if any is missing, the
            // result is null.
            if (_isInitialized && _targetEntity != null && _valueDefinitions != null && _outputEntityTypeName != null)
            {
                var dataModel = DataModelProvider.Default;

                outputE = dataModel.CreateInstance(CreateTypeForOutputEntity(dataModel));

                foreach (var valueDefinition in _valueDefinitions)
                {
                    // Definitions whose output property isn't on the type are skipped. With a
                    // reused type, this depends on the schema of the first source entity, not the
                    // current one.
                    if (outputE.Type.Properties.FindProperty(valueDefinition.OutputPropertyName) != null)
                    {
                        outputE[valueDefinition.OutputPropertyName] = _targetEntity[valueDefinition.PropertyName];
                    }
                }
            }

            return outputE ;
            
        }      




        IDataType CreateTypeForOutputEntity(IDataModel dataModel)
        {
            // Once a type of this name exists in the shared model, it is returned unchanged. Later
            // changes to the value definitions, or a different source schema, add no properties to
            // it. Example: if the first source lacked a property, that property is never copied,
            // even for later sources that have it.
            IDataType outputEntityType = dataModel.Types[_outputEntityTypeName];

            if (outputEntityType == null)
            {
                outputEntityType = dataModel.Types.Create(_outputEntityTypeName);
                foreach (var valueDefinition in _valueDefinitions)
                {
                    // Each output property takes the type of its source property. A definition
                    // whose source property is absent produces no output property.
                    var targetProperty = _targetEntity.Type.Properties[valueDefinition.PropertyName];
                    if (targetProperty != null)
                    {
                        outputEntityType.Properties.Create(valueDefinition.OutputPropertyName,
                                                           targetProperty.Type);
                    }
                }
            }
            
            return outputEntityType;
        }
    }
}
