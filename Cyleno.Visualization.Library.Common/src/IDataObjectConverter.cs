using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.Visualization.Library.Common
{
    /// <summary>Turns a data object into another, e.g. for GetFirstElementOrDefault.Converter.</summary>
    public interface IDataObjectConverter
    {
        IDataObject Convert(IDataObject targetEntity);
    }
}
