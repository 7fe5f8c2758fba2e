namespace Cyleno.EMS.Core.Data.Repository
{
    /// <summary>Base interface for Enterprise Manager entities.</summary>
    public interface IDataEntity
    {
        /// <summary>The identifier of entity.</summary>
        int DbId { get; set; }

        /// <summary>Check new entity.</summary>
        /// <returns></returns>
        bool IsNew();
    }
}
