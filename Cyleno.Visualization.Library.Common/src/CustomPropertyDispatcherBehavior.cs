/*
 * Maps one data object onto a new object of a named output type, copying selected properties under
 * new names. A property dispatcher can run it as a behavior through Perform. OutputEntityTypeName
 * and ValueDefinitions configure the mapping, and Notify marks the part initialized; ConvertEntity
 * builds nothing until all of these are in place and a target exists. Until then, Perform returns
 * null. Each conversion builds its own in-memory GDataModel, so the output type is created fresh
 * from the current target entity's schema every time.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Monitoring.DataProviders;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit.Functional;

namespace Cyleno.Visualization.Library.Common
{
    [Export()]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CustomPropertyDispatcherBehavior : INotifyPropertyChanged, INotifyInitialized, IPropertyDispatcherBehavior
    {
        bool _isInitialized;

        IDataObject _targetEntity;
        List<ValueDefinition> _valueDefinitions;
        string _outputEntityTypeName;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Accepts either a single IDataObject or a sequence of them; for a sequence, the first
        /// element is used as the target. The chosen target is stored in _targetEntity, so
        /// TargetEntity reflects the last input given to Perform.
        /// </summary>
        public object Perform(object inputObject)
        {
            _targetEntity = inputObject as IDataObject;
            if (_targetEntity == null)
            {
                _targetEntity = (inputObject as IEnumerable<IDataObject>).IfNotNull (e => e.FirstOrDefault());
            }

            IDataObject ent = null;
            if (_targetEntity != null)
            {
                ent = ConvertEntity();
                
                // A result whose FullyQualifiedName is System.Library!System.Entity is turned into
                // null, so callers see no object for that generic class. Objects whose type has no
                // FullyQualifiedName property, or whose value is null, pass through.
                if (ent != null && ent.Type.Properties.FindProperty("FullyQualifiedName") != null
                    && ent["FullyQualifiedName"] != null
                    && ent["FullyQualifiedName"].ToString() == "System.Library!System.Entity")
                {
                    ent = null;
                }                
            }

            return ent;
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
                // Null, empty or whitespace names are ignored, so the last valid name stays in
                // effect and cannot be cleared through this setter.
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
                    // The sequence is accepted only if every item's type name equals the
                    // ValueDefinitionXSD constant; otherwise the previous list is kept. An empty
                    // sequence passes All and yields an empty list, which later produces an output
                    // object with no copied properties.
                    if (value.All(e => Cyleno.Visualization.Library.Common.SCOM.SCOMMPConstants.ValueDefinitionXSD == e.Type.Name))
                    {
                        _valueDefinitions = ValueDefinition.ConvertIEnumerableIDataObjectToValueDefinitionList(value, false, false);
                    }
                }
            }
        }

        public void Notify()
        {
            _isInitialized = true;
        }


        /// <summary>
        /// Requires Notify, a target, value definitions and a type name, and returns null if any is
        /// missing. Example: a definition with PropertyName DisplayName and OutputPropertyName Name
        /// gives the output type a Name property of DisplayName's type, and the target's
        /// DisplayName value is copied into it.
        /// </summary>
        IDataObject ConvertEntity()
        {
            IDataObject outputE = null;

            if (_isInitialized && _targetEntity != null && _valueDefinitions != null && _outputEntityTypeName != null)
            {
                var dataModel = new Cyleno.Visualization.Library.Common.GNodeDataModel.GDataModel();//Create in memory datamodel

                outputE = dataModel.CreateInstance(CreateTypeForOutputEntity(dataModel));

                foreach (var valueDefinition in _valueDefinitions)
                {
                    // Definitions whose source property was missing on the target's type got no
                    // output property, so this check skips them instead of writing to an undefined
                    // property.
                    if (outputE.Type.Properties.FindProperty(valueDefinition.OutputPropertyName) != null)
                    {
                        outputE[valueDefinition.OutputPropertyName] = _targetEntity[valueDefinition.PropertyName];
                    }
                }
            }

            return outputE;
            
        }      




        IDataType CreateTypeForOutputEntity(IDataModel dataModel)
        {
            // The lookup finds the type only if the model already holds it; with the fresh model
            // passed in by ConvertEntity, the type is created here on each call.
            IDataType outputEntityType = dataModel.Types[_outputEntityTypeName];

            if (outputEntityType == null)
            {
                outputEntityType = dataModel.Types.Create(_outputEntityTypeName);
                foreach (var valueDefinition in _valueDefinitions)
                {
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
